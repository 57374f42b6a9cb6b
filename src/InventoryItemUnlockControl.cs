/*
 * Draws one full-size entry in an item's mastery unlock list; InventoryItemUnlocksControl builds
 * it from an UnlockInfo. Unlocks up to one level past the current one show their reward: a coin or
 * time icon with percent text, a recipe image, the item at a bonus quality, a resource or item
 * cost with a minus count, or a power icon on a tier shield. Later unlocks show a tinted
 * background with a question mark instead. The ItemControl is cloned only for Quality unlocks and
 * Resource unlocks that name an item, and is then kept for reuse.
 */
using UnityEngine;
using UnityEngine.UI;
using Bellanor;
using TMPro;

namespace Bellanor {
    public class InventoryItemUnlockControl :SelectableObjectControl{

        /// <summary>
        /// A value type that is boxed into data; index counts from 1 and is compared with the
        /// item's level to decide whether the unlock is revealed.
        /// </summary>
        public struct UnlockInfo
        {

            public long index;
            public InventoryItem inventoryItem;

            public UnlockInfo(long i, InventoryItem ii)
            {
                index = i;
                inventoryItem = ii;
            }
        }

        public Color backgroundUnknown;
        public Image background;
        public RectTransform itemContent;

        public ItemControl itemPrefab;
        ItemControl itemControl;

        public Image unlockImage;
        public ImageLoader recipeImage;
        public TextMeshProUGUI unlockText;

        public ImageLoader shieldImage;
        public UIGlow shieldImageGlow;
        public Color[] shieldGlowColors;

        public Image interogationMarkImage; 

        /// <summary>
        /// Unboxes data, so OnUpdateUI needs data set to an UnlockInfo and never null.
        /// </summary>
        UnlockInfo unlockInfo { get { return (UnlockInfo)data; } }
        long index { get { return unlockInfo.index; } }
        InventoryItem inventoryItem { get { return unlockInfo.inventoryItem; } }

        #region Control

        protected override void Initialize()
        {
            base.Initialize();
        }

        protected override void Shutdown()
        {
            base.Shutdown();
        }

        #endregion

        protected override void OnUpdateUI()
        {
            // Revealed while index - 1 is at most the level; at level 0 only index 1 is revealed,
            // and at level 4 all five are.
            if (index - 1 <= inventoryItem.Level.value)
            {
                interogationMarkImage.gameObject.SetActive(false);
                var unlock = inventoryItem.GetUnlock(index);
                // The icon and text are hidden for Recipe and Quality, which draw through
                // recipeImage and the ItemControl instead; Resource may hide the icon again
                // further down.
                unlockImage.gameObject.SetActive(unlock.type != ItemUnlockData.Type.Recipe && unlock.type != ItemUnlockData.Type.Quality);
                unlockText.gameObject.SetActive(unlock.type != ItemUnlockData.Type.Recipe && unlock.type != ItemUnlockData.Type.Quality);
                recipeImage.gameObject.SetActive(unlock.type == ItemUnlockData.Type.Recipe);
                // The background and question mark belong to the locked state only, so a reused
                // entry must switch them off here.
                background.gameObject.SetActive(false);
                interogationMarkImage.gameObject.SetActive(false);

                if (unlock.type == ItemUnlockData.Type.Price)
                {
                    unlockImage.sprite = Game.instance.assets.GetTexture("coin");
                    // A Price bonus reads as a gain, so a bonus of "10" shows "+10%".
                    unlockText.text = "+" + unlock.bonus + "%";
                }
                else if (unlock.type == ItemUnlockData.Type.Time)
                {
                    unlockImage.sprite = Game.instance.assets.GetTexture("time");
                    // Time bonus reads as a percentage cut, so "15" shows "-15%".
                    unlockText.text = "-" + unlock.bonus + "%";
                }
                else if (unlock.type == ItemUnlockData.Type.Recipe)
                {
                    recipeImage.LoadAsync(unlock.bonus);
                    unlockText.text = string.Empty;
                }
                else if (unlock.type == ItemUnlockData.Type.Quality)
                {
                    // The ItemControl is cloned on first need and kept under itemContent for later
                    // updates.
                    if (itemControl == null)
                    {
                        itemControl = Clone<ItemControl>(itemPrefab);
                        itemControl.SetParent(itemContent);
                    }
                    itemControl.quality = System.Convert.ToInt32(unlock.bonus);
                    itemControl.data = inventoryItem;
                }
                else if (unlock.type == ItemUnlockData.Type.Resource)
                {
                    // When the bonus is an item uid, the item is drawn through the ItemControl and
                    // the plain icon is hidden; otherwise the bonus is used as a sprite key.
                    if (Game.instance.data.Items.ContainsKey(unlock.bonus))
                    {
                        unlockImage.gameObject.SetActive(false);
                        if (itemControl == null)
                        {
                            itemControl = Clone<ItemControl>(itemPrefab);
                            itemControl.SetParent(itemContent);
                        }
                        var item = Game.instance.data.FindItem(unlock.bonus);
                        itemControl.data = item;
                    }
                    else
                    {
                        unlockImage.sprite = Game.instance.assets.GetTexture(unlock.bonus);
                    }
                    // The quantity is shown as a cost, e.g. a bonusQuantity of 3 shows "-3".
                    unlockText.text = "-" + unlock.bonusQuantity.ToString();
                }
                else if (unlock.type == ItemUnlockData.Type.Power)
                {
                    shieldImage.gameObject.SetActive(true);
                    unlockImage.sprite = Game.instance.assets.GetTexture(unlock.bonus);

                    var lastChar = unlock.bonus.Substring(unlock.bonus.Length - 1);
                    var numIndex = 0;
                    var success = int.TryParse(lastChar, out numIndex);
                    // If the bonus ends in a digit, the sprite name gets its last character
                    // replaced by "1", and 1, 2 or 3 picks a bronze, silver or gold shield. Other
                    // digits load no shield, and a bonus without a trailing digit keeps its name
                    // and gets the blue shield.
                    unlockImage.sprite = Game.instance.assets.GetTexture(success? unlock.bonus.Substring(0, unlock.bonus.Length - 1) + "1" : unlock.bonus);
                    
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
                    unlockText.text = string.Empty;
                    // bonusQuantity indexes shieldGlowColors directly and must be within the
                    // array's length.
                    shieldImageGlow.color = shieldGlowColors[unlock.bonusQuantity];
                }
            }
            else
            {
                // The locked state hides every reward element and shows only the tinted background
                // and the question mark.
                unlockImage.gameObject.SetActive(false);
                unlockText.gameObject.SetActive(false);
                recipeImage.gameObject.SetActive(false);
                background.gameObject.SetActive(true);
                background.color = backgroundUnknown;
                interogationMarkImage.gameObject.SetActive(true);
            }
        }
    }

}
