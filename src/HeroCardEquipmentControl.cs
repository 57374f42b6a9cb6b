/*
 * Binds to one equipment slot of a hero, chosen by type, and refreshes when that slot reports
 * changes. Setting hero moves the slot subscription from the old hero to the new one, and
 * OnDestroy clears hero so the subscription is removed.
 */
using UnityEngine;

namespace Bellanor
{
    public class HeroCardEquipmentControl : Control
    {
        /// <summary>
        /// Must be set before hero, because the equipment getter reads it. Changing it while a hero
        /// is set would make the next hero change unsubscribe from a different slot.
        /// </summary>
        public Customer.EquipmentType type { get; set; }

        public ImageLoader image;

        private Customer _hero;

        public Customer hero
        {
            get
            {
                return _hero;
            }

            set
            {
                if (_hero != null)
                {
                    // The old subscription is found through the current type, so it has to be
                    // removed before _hero is replaced.
                    equipment.callbackContext.onChanges -= OnEquipmentChanges;
                }

                _hero = value;

                if (_hero != null)
                {
                    equipment.callbackContext.onChanges += OnEquipmentChanges;
                    UpdateUI();

                }
            }
        }

        /// <summary>
        /// Maps the type to the matching slot on hero; Jewelry maps to hero.Jewel, and any other
        /// value gives null.
        /// </summary>
        private CustomerEquipment equipment
        {
            get
            {
                switch (type)
                {
                    case Customer.EquipmentType.Weapon:
                        return hero.Weapon;
                    case Customer.EquipmentType.BodyArmor:
                        return hero.BodyArmor;
                    case Customer.EquipmentType.HelmetArmor:
                        return hero.HelmetArmor;
                    case Customer.EquipmentType.GloveArmor:
                        return hero.GloveArmor;
                    case Customer.EquipmentType.BootArmor:
                        return hero.BootArmor;
                    case Customer.EquipmentType.Usable:
                        return hero.Usable;
                    case Customer.EquipmentType.Jewelry:
                        return hero.Jewel;
                    default:
                        return null;
                }
            }
        }

        protected override void Start()
        {
            base.Start();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            // Goes through the setter so the slot's change handler is removed.
            hero = null;
        }

        private void OnEquipmentChanges(object sender, CallbackArgs e)
        {
            UpdateUI();
        }

        private void UpdateUI()
        {
        }
    }
}
