/*
 * Draws a compact icon for one mastery unlock of an inventory item, chosen by the unlock's type.
 * The icon is a coin or time image, a desaturated recipe item, the item at a bonus quality, a
 * resource or item icon, or a power icon over a tier shield with a coloured glow. Its data is an
 * InventoryItemUnlockControl.UnlockInfo that pairs the 1-based unlock index with the item. A null
 * data or an unlock beyond the current level plus one blanks the slot. Shutdown drops the cloned
 * ItemControl and destroys itemContent's children, so the next OnUpdateUI clones a fresh one.
 */
using UnityEngine;
using UnityEngine.UI;
using Bellanor;

namespace Bellanor {
    public class InventoryItemSimpleUnlockControl : ObjectControl {

        public Image unlockImage;
        public RectTransform itemContent;
        public ItemControl itemPrefab;
        ItemControl itemControl;

        public ImageLoader shieldImage;
        public UIGlow shieldImageGlow;
        public Color[] shieldGlowColors;

        /// <summary>
        /// This unboxes data, so data must hold an UnlockInfo whenever these properties are read.
        /// </summary>
        InventoryItemUnlockControl.UnlockInfo unlockInfo { get { return (InventoryItemUnlockControl.UnlockInfo)data; } }
        long index { get { return unlockInfo.index; } }
        InventoryItem inventoryItem { get { return unlockInfo.inventoryItem; } }

        protected override void Start()
        {
            base.Start();
        }

        protected override void Shutdown()
        {
            base.Shutdown();
            unlockImage.sprite = null;
            // The reference is cleared together with destroying the children, so OnUpdateUI won't
            // keep using a destroyed control.
            itemControl = null;
            Utils.DestroyChildren(itemContent, true);
        }

        protected override void OnUpdateUI()
        {
            if (itemControl == null)
            {
                itemControl = Clone<ItemControl>(itemPrefab);
                itemControl.SetParent(itemContent);
            }

            // data is tested first so the unboxing properties are never read on null. With level
            // 2, index 3 is shown (3 - 1 = 2) and index 4 is blanked.
            if (data == null || index - 1 > inventoryItem.Level.value)
            {
                itemControl.data = null;
                unlockImage.gameObject.SetActive(false);
                shieldImage.gameObject.SetActive(false);
                return;
            }

            var unlock = inventoryItem.GetUnlock(index);
            // The three types that use unlockImage turn it on here. The Resource branch turns it
            // off again when the bonus names an item, and the Power branch turns it on itself.
            unlockImage.gameObject.SetActive(unlock.type == ItemUnlockData.Type.Price || unlock.type == ItemUnlockData.Type.Time || unlock.type == ItemUnlockData.Type.Resource);
            // Quality is reset on every pass so a previous Quality unlock's value doesn't carry
            // over; only the Quality branch sets it again.
            itemControl.quality = 0;
            shieldImage.gameObject.SetActive(false);

            if (unlock.type == ItemUnlockData.Type.Price)
            {
                unlockImage.sprite = Game.instance.assets.GetTexture("icon_coin");
                itemControl.data = null;
            }
            else if (unlock.type == ItemUnlockData.Type.Time)
            {
                unlockImage.sprite = Game.instance.assets.GetTexture("icon_time");
                itemControl.data = null;
            }
            else if (unlock.type == ItemUnlockData.Type.Recipe)
            {

                var item = Game.instance.data.FindItem(unlock.bonus);
                itemControl.mode = ItemControl.Mode.Recipe;
                itemControl.style = ItemControl.Style.Desaturate;
                itemControl.size = ItemControl.Size.Icon;
                itemControl.data = item;
            }
            else if (unlock.type == ItemUnlockData.Type.Quality)
            {
                itemControl.mode = ItemControl.Mode.Regular;
                itemControl.style = ItemControl.Style.Regular;
                itemControl.size = ItemControl.Size.Icon;
                itemControl.quality = System.Convert.ToInt32(unlock.bonus);
                itemControl.data = inventoryItem;
            }
            else if (unlock.type == ItemUnlockData.Type.Resource)
            {
                // A Resource bonus is either an item uid found in the item table, shown through
                // the ItemControl, or an asset key for a plain sprite.
                if (Game.instance.data.Items.ContainsKey(unlock.bonus))
                {
                    unlockImage.gameObject.SetActive(false);
                    var item = Game.instance.data.FindItem(unlock.bonus);
                    itemControl.data = item;
                }
                else
                {
                    unlockImage.sprite = Game.instance.assets.GetTexture(unlock.bonus);
                    itemControl.data = null;
                }
            }
            else if (unlock.type == ItemUnlockData.Type.Power)
            {
                shieldImage.gameObject.SetActive(true);
                unlockImage.gameObject.SetActive(true);
                itemControl.data = null;

                // If the bonus ends in a digit, that digit picks the shield and the sprite name
                // gets its last character replaced by "1". For example, "fire2" loads sprite
                // "fire1" and the silver shield. Without a trailing digit, the full bonus is the
                // sprite and the blue shield loads. Digits other than 1 to 3 load no shield.
                var lastChar = unlock.bonus.Substring(unlock.bonus.Length - 1);
                var numIndex = 0;
                var success = int.TryParse(lastChar, out numIndex);
                unlockImage.sprite = Game.instance.assets.GetTexture(success ? unlock.bonus.Substring(0, unlock.bonus.Length - 1) + "1" : unlock.bonus);

                if (success)
                {
                    switch (numIndex)
                    {
                        case 1:
                            shieldImage.LoadAsync("bronze_shield");
                            break;
                        case 2:
                            shieldImage.LoadAsync("silver_shield");
                            break;
                        case 3:
                            shieldImage.LoadAsync("gold_shield");
                            break;
                    }
                }
                else
                {
                    shieldImage.LoadAsync("blue_shield");
                }
                // bonusQuantity indexes shieldGlowColors directly, so it must be within that
                // array's length.
                shieldImageGlow.color = shieldGlowColors[unlock.bonusQuantity];

            }
        }
    }

}
