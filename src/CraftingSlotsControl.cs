/*
 * Builds one CraftingSlotControl per crafting slot of the shop user being shown, stopping at the
 * first locked slot. That locked slot gets a control only when the signed-in user can unlock slots
 * and is not visiting. Later, OnSlotsUpdate appends controls for newly unlocked slots plus the
 * next locked one; it runs when slots change, or when the tutorial flag first allows unlocking.
 */
using System.Linq;
using UnityEngine;

namespace Bellanor
{
    public class CraftingSlotsControl : Control
    {
        public CraftingSlotControl craftingSlotPrefab;
        public RectTransform content;

        /// <summary>
        /// Slots are read from the shop user being shown, while unlock permission and tutorial
        /// flags come from Game.instance.user.
        /// </summary>
        private User _currentUser;

        protected override void Awake()
        {
            base.Awake();

            _currentUser = Game.instance.currentShopUser;
        }

        protected override void Start()
        {
            base.Start();

            // Listens to the tutorial flag only while unlocking is not yet possible;
            // OnTutorialChange removes the listener once it is.
            if (!Game.instance.user.CanUnlockSlot())
            {
                //A new user will start the game with a single craft slot
                //and will have it's flag1 set as 1
                Game.instance.user.Tutorials.Flag1.onChange += OnTutorialChange;
            }


            // With slots [unlocked, unlocked, locked, locked] and unlocking allowed, three
            // controls are made, the last one locked; with unlocking disallowed, two are made.
            for (int i = 0; i < _currentUser.Slots.Count; i++)
            {
                Slot s = _currentUser.Slots[i];

                if (s.Locked && (Game.instance.visiting || !Game.instance.user.CanUnlockSlot()))
                {
                    break;
                }

                CraftingSlotControl slot = Clone<CraftingSlotControl>(craftingSlotPrefab, false);
                slot.data = s;
                slot.SetParent(content);

                ButtonController buttonCtrl = slot.GetComponentInChildren<ButtonController>();
                if (buttonCtrl != null)
                {
                    buttonCtrl.gameObject.name = "CraftingSlotControl" + i;
                }

                if (s.Locked)
                {
                    break;
                }
            }

            if(!Game.instance.visiting)
            {
                // While visiting, slot changes are not followed, so the list stays as first built.
                _currentUser.Slots.onChildChange += OnSlotsUpdate;
            }
        }

        private void OnTutorialChange(object sender, CallbackArg e)
        {
            if (Game.instance.user.CanUnlockSlot())
            {
                Game.instance.user.Tutorials.Flag1.onChange -= OnTutorialChange;
                // Called with null arguments, since OnSlotsUpdate does not read them.
                OnSlotsUpdate(null, null);
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            _currentUser.Slots.onChildChange -= OnSlotsUpdate;
            Game.instance.user.Tutorials.Flag1.onChange -= OnTutorialChange;
        }

        void OnSlotsUpdate(object sender, CallbackArg e)
        {
            if (!Game.instance.user.CanUnlockSlot())
                return;

            int numOfUnlocked = _currentUser.Slots.Count(x => !x.Locked);

            // With slots [U,U,U,L] and 3 children (two unlocked and one locked), i runs from 3
            // only and adds the locked slot 3, while the existing control redraws itself as
            // unlocked.
            if(numOfUnlocked >= content.childCount)
            {
                for (int i = content.childCount; i < numOfUnlocked + 1 && i < _currentUser.Slots.Count; i++)
                {
                    Slot s = _currentUser.Slots[i];
                    CraftingSlotControl slot = Clone<CraftingSlotControl>(craftingSlotPrefab, false);
                    slot.data = s;
                    slot.SetParent(content);
                    slot.name = "CraftingSlotControl" + i;
                }
            }
		}
    }
}
