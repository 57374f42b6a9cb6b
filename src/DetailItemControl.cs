/*
 * Shows one item's detail panel for data that may be an InventoryItemProxy, an InventoryItem, a
 * static ItemData or a TradeItemData, and resolves each case through the iip, ii, iData and
 * Quality properties. OnUpdateUI rebuilds the name, price, level progress, resource, special item
 * and discipline rows. It then calls the inventory, favorite, disable, statistics and progress
 * helpers and settles which tab panels show. A trash click lowers the local quantity at once and
 * only adds to a count, which TrashItems sends to the server in one request when the user moves to
 * another item or the control is destroyed. Favorite and disable toggles change local state first,
 * lock their button and unlock it when the shared ServerCommand answers, while the arrow buttons
 * walk Game.instance.detailsArray cyclically.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Bellanor
{
    /// <summary>
    /// The shown object is the inherited data field, and every property below reads it anew, so
    /// they follow whatever NextItem or PrevItem assigns.
    /// </summary>
    public class DetailItemControl : ObjectControl
    {
        public TextMeshProUGUI      itemNameTxt;
        public TextMeshProUGUI      itemQualityTxt;
        public ButtonController     exitButton;
        public SpriteLoader         itemTypeImage;
        public RectTransform        itemContent;
        public ItemControl          itemPrefab;
        /// <summary>
        /// Created on the first OnUpdateUI that has item data and reused after that; only its data
        /// and quality change when the shown item changes.
        /// </summary>
        private ItemControl         itemControl;

        public Slider               itemProgress;
        public TextMeshProUGUI      itemProgressText;
        public TextMeshProUGUI      itemLevelText;

        public ButtonController     trashButton;
        public ButtonController     favButton;
        public Image                favImage;
        public Sprite               favoriteSprite;
        public Sprite               unfavoriteSprite;

        public ButtonController     disableButton;
        public Image                disableImage;
        public Sprite               disabledSprite;
        public Sprite               undisabledSprite;

        public TextMeshProUGUI      goldText;
        public TextMeshProUGUI      timeText;
        public Image                unavailableTimeImage;
        public TextMeshProUGUI      inventoryText;
        public Material             redMat;
        public Material             normalMat;
        public TextMeshProUGUI      disciplineText;
        public TextMeshProUGUI      resourceText;
        public TextMeshProUGUI      specialItemText;
        public TextMeshProUGUI      masteredText;

        public RectTransform        nextUnlockContent;
        public InventoryItemSimpleUnlockControl nextUnlockPrefab;
        public RectTransform        resourcesContent;
        public RectTransform        disciplinesContent;
        public RectTransform        specialItemsContent;
        public DetailItemElementControl elementPrefab;
        /// <summary>
        /// Indexed directly by quality, so it needs an entry for every quality the data can carry;
        /// for example, quality 2 uses element 2.
        /// </summary>
        public Material[]           qualitiesNameMaterials;

        public RectTransform        UnlockPanel;

        public ButtonController     nextArrow;
        public ButtonController     prevArrow;

        public ButtonToggleController    infoTabButton;
        public ButtonToggleController    progressTabButton;
        public ButtonToggleController    statsTabButton;
        public RectTransform        infoPanel;
        public RectTransform        progressPanel;
        public RectTransform        statsPanel;

        public TextMeshProUGUI      craftedAmountTitle;
        public TextMeshProUGUI      craftedAmount;
        public TextMeshProUGUI      soldInShopAmountTitle;
        public TextMeshProUGUI      soldInShopAmount;
        public TextMeshProUGUI      soldInTradeAmountTitle;
        public TextMeshProUGUI      soldInTradeAmount;
        public TextMeshProUGUI      lastCraftedDateTitle;
        public TextMeshProUGUI      lastCraftedDate;
        public TextMeshProUGUI      unlockDateTitle;
        public TextMeshProUGUI      unlockDate;
        public TextMeshProUGUI      rarityTitle;
        public TextMeshProUGUI      rarity;

        public DetailItemProgressControl detailItemProgressPrefab;

        public Material             desaturate;
        public Material             fontDesaturate;

        public Color[]              shieldGlowColors;

        public TextMeshProUGUI unlockBlueprintText;
        public RectTransform unlockBlueprintPanel;

        /// <summary>
        /// Units trashed locally but not yet reported; TrashItems sends this count and resets it to
        /// zero.
        /// </summary>
        long        _trashCount;

        /// <summary>
        /// Set after the first confirmed trash so that later clicks skip the confirmation popup;
        /// NextItem and PrevItem clear it.
        /// </summary>
        bool _hasTrashedOnce;

        ItemData    _iData;
        TradeItemData _iDataSource;
        /// <summary>
        /// Position of the shown item in Game.instance.detailsArray, or -1 when there is no array,
        /// the data is a plain ItemData, or the data is not found; -1 hides both arrows.
        /// </summary>
        int         _currentIndex = -1;
        /// <summary>
        /// One command object serves both the favorite and the disable requests; each response
        /// handler unsubscribes itself, and OnDestroy detaches both.
        /// </summary>
        ServerCommand   _command = new ServerCommand();

        public ViewDetail view { get; set; }

        /// <summary>
        /// Non-null only when data is an InventoryItemProxy, which ties an inventory item to one
        /// quality.
        /// </summary>
        InventoryItemProxy iip
        {
            get { return data as InventoryItemProxy; }
        }

        /// <summary>
        /// For a proxy this returns its underlying InventoryItem, so ii is non-null whenever iip
        /// is; it is null for ItemData and TradeItemData.
        /// </summary>
        InventoryItem ii
        {
            get
            {
                if (iip != null)
                    return iip.InventoryItem;
                
                return data as InventoryItem;
            }
        }

        /// <summary>
        /// Resolves the static item data from any supported data type. A TradeItemData lookup is
        /// cached in _iData and redone whenever a different trade entry is shown.
        /// </summary>
        ItemData iData
        {
            get
            {
                if (ii != null)
                    return ii.itemData;

                if (data is ItemData)
                    return data as ItemData;

                TradeItemData tid = data as TradeItemData;
                if (tid != null)
                {
                    if (_iData == null || _iDataSource != tid)
                    {
                        _iData = Game.instance.data.FindItem(tid.ItemUid);
                        _iDataSource = tid;
                    }
                    
                    return _iData;
                }
                
                return null;
            }
        }

        /// <summary>
        /// A proxy gives its own quality, a bare InventoryItem gives its MinQuality, a trade entry
        /// gives its Quality, and anything else gives 0; the result indexes qualitiesNameMaterials
        /// and builds the item_quality_ text key.
        /// </summary>
        long Quality
        {
            get
            {
                if (iip != null)
                    return iip.Quality;
                if (ii != null)
                    return ii.MinQuality;
                TradeItemData tid = data as TradeItemData;
                if (tid != null)
                    return tid.Quality;
                return 0;
            }
        }

        protected override void Start()
        {
            base.Start();

            // The index is looked up by reference; a plain ItemData is forced to -1, so browsing
            // is off for those entries, in line with NextItem and PrevItem skipping ItemData.
            if (Game.instance.detailsArray != null)
            {
                if (data is ItemData)
                    _currentIndex = -1;
                else
                    _currentIndex = System.Array.IndexOf(Game.instance.detailsArray, data);
            }
            nextArrow.gameObject.SetActive(_currentIndex != -1);
            prevArrow.gameObject.SetActive(_currentIndex != -1);
            nextArrow.onClick.AddListener(NextItem);
            prevArrow.onClick.AddListener(PrevItem);
            trashButton.onClick.AddListener(OnTrash);
            exitButton.onClick.AddListener(OnExit);
            favButton.onClick.AddListener(OnFavoriteItem);
            disableButton.onClick.AddListener(OnDisableItem);
            infoTabButton.onToggled += UpdateVisibility;
            progressTabButton.onToggled += UpdateVisibility;
            statsTabButton.onToggled += UpdateVisibility;

            infoTabButton.text = Game.instance.text.GetText("item_tab_info", true);
            progressTabButton.text = Game.instance.text.GetText("item_tab_progress", true);
            statsTabButton.text = Game.instance.text.GetText("item_tab_stats", true);

            unlockBlueprintText.text = Game.instance.text.GetText("unlock_blueprint_components", true);

            Game.instance.soundManager.PlaySound(eSoundId.eSFX_MenuOpen, null, eSoundId.eInvalidSoundId);

            // Sets the panels before the first OnUpdateUI: info content appears only for craftable
            // inventory items, and the blueprint notice takes its place otherwise.
            infoPanel.gameObject.SetActive(ii != null && ii.CanCraft);
            unlockBlueprintPanel.gameObject.SetActive(ii == null || !ii.CanCraft);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Sends any pending trashed units to the server before the listeners are removed, so
            // closing the panel still reports them.
            TrashItems();
            nextArrow.onClick.RemoveListener(NextItem);
            prevArrow.onClick.RemoveListener(PrevItem);
            trashButton.onClick.RemoveListener(OnTrash);
            exitButton.onClick.RemoveListener(OnExit);
            favButton.onClick.RemoveListener(OnFavoriteItem);
            disableButton.onClick.RemoveListener(OnDisableItem);
            infoTabButton.onToggled -= UpdateVisibility;
            progressTabButton.onToggled -= UpdateVisibility;
            statsTabButton.onToggled -= UpdateVisibility;

            // Removes both response handlers in case a favorite or disable request is still
            // waiting when the control goes away.
            _command.onServerResponseEvent -= OnDisableResponse;
            _command.onServerResponseEvent -= OnFavoriteResponse;

            if (view != null)
            {
                view.hasBeenDestroyed = true;
                view.ViewClose();
            }
        }

        protected override void OnUpdateUI()
        {
            if (iData != null)
            {
                // Clears the rows of the previous item before rebuilding; FillEmptySpaces later
                // pads these containers back up to fixed counts.
                Utils.DestroyChildren(resourcesContent, true);
                Utils.DestroyChildren(specialItemsContent, true);
                Utils.DestroyChildren(disciplinesContent, true);
                Utils.DestroyChildren(nextUnlockContent, true);
                string itemName = iData.name;
                // Quality picks both the localized label, for example item_quality_3, and the name
                // material at the same index.
                string itemQualityName = Game.instance.data.GetText("item_quality_"+Quality);
                itemNameTxt.fontSharedMaterial = qualitiesNameMaterials[Quality];
                itemQualityTxt.fontSharedMaterial = qualitiesNameMaterials[Quality];
                itemNameTxt.text = Utils.FormatTitle(itemName);
                itemQualityTxt.text = Utils.FormatTitle(itemQualityName);

                if (itemControl == null)
                {
                    itemControl = Control.Clone(itemPrefab);
                    itemControl.SetParent(itemContent);
                    itemControl.glowSamplingType = UIGlow.SamplingType._5x5;
                    itemControl.fxSize = ItemControl.FxSize.Big;
                }

                itemLevelText.text = iData.level.ToString();
                itemTypeImage.LoadAsync("itemtype_" + iData.type);

                disciplineText.text = Utils.FormatTitle(Game.instance.text.GetText("disciplines", true));
                resourceText.text = Utils.FormatTitle(Game.instance.text.GetText("resources", true));
                specialItemText.text = Utils.FormatTitle(Game.instance.text.GetText("special_item", true));
                masteredText.text = Game.instance.text.GetText("mastered", true).ToUpper();

                // The mastered label and the progress bar start hidden and are shown again below
                // only for inventory items, so catalog and trade items show neither.
                masteredText.gameObject.SetActive(false);

                itemProgress.gameObject.SetActive(false);
                unavailableTimeImage.gameObject.SetActive(false);

                if (ii != null)
                {
                    itemProgress.gameObject.SetActive(true);

                    if (ii.CanCraft)
                    {
						UnlockPanel.gameObject.SetActive(true);

                        // craftingTime is in milliseconds, so 90000 formats as a 1 minute 30
                        // second span; a value of 0 or less shows the unavailable icon instead of
                        // a time.
                        float ct = ii.craftingTime;
                        if (ct > 0)
                        {
                            TimeSpan timeSpan = TimeSpan.FromMilliseconds(ct);
                            timeText.text = Utils.FormatTimeSpan(timeSpan);
                        }
                        else
                        {
                            timeText.text = "";
                            unavailableTimeImage.gameObject.SetActive(true);
                        }

						// Level 5 acts as the cap, and there the bar is replaced by the mastered
						// label.
						if (ii.Level.value >= 5)
						{
							itemProgress.gameObject.SetActive(false);
							masteredText.gameObject.SetActive(true);
						}
						else
						{
							// Progress is relative to the current level's threshold from the data
							// fields l1 to l5. For example, level 2 with 130 crafted, l2 = 100 and
							// l3 = 250 gives the text 30/150 and a slider from 100 to 250 at 130.
							// At level 0 the lower bound is 0.
							long crafted = ii.Crafted.value;
							long nextLvl = ii.Level.value + 1;
							long required = (int) ii.GetDataField( "l" + nextLvl);
							long prevRequired = nextLvl > 1 ? (int) ii.GetDataField( "l" + (nextLvl - 1) ) : 0;
							itemProgressText.text = string.Format( "{0}/{1}", (crafted - prevRequired), (required - prevRequired) );
							itemProgress.minValue = nextLvl == 1 ? 0 : (int) ii.GetDataField( "l" + (nextLvl - 1) );
							itemProgress.maxValue = required;
							itemProgress.value = crafted;
						}

                        // Previews what the next level unlocks; nothing is shown once the cap is
                        // reached.
                        if (ii.Level < 5)
                        {
                            var unlock = Control.Clone(nextUnlockPrefab, false);
                            unlock.SetParent(nextUnlockContent);
                            unlock.data = new InventoryItemUnlockControl.UnlockInfo(ii.Level.value + 1, ii);
                        }

                        // Each base resource cost is adjusted by any ModifiedResources entry with
                        // the same key, and a row whose adjusted amount is 0 or less is skipped;
                        // for example, a base of 10 with a modifier of -10 hides the row.
                        int infoLength = 0;
                        foreach (var item in ii.Resources)
                        {
                            long modifiedResource = 0;
                            if (ii.ModifiedResources.value.ContainsKey(item.Key))
                                modifiedResource += (long)ii.ModifiedResources.value[item.Key];
                            if (modifiedResource + item.Value <= 0)
                                continue;
                            DetailItemElementControl info = Control.Clone(elementPrefab, false);
                            info.image.LoadAsync(item.Key);
                            info.rightText.text = Utils.abreviateNumber(item.Value + modifiedResource);
                            info.leftText.text = Utils.FormatTitle(Game.instance.data.GetText(item.Key));
                            info.SetParent(resourcesContent);
                            ++infoLength;
                        }

                        // The first special ingredient row leaves its icon invisible and parents a
                        // full ItemControl of the ingredient, at quality i1q, into that slot; its
                        // count follows the same modifier rule as the resources.
                        if (!string.IsNullOrEmpty(ii.itemData.item1))
                        {
                            long modifiedResource1 = 0;
                            if (ii.ModifiedResources.value.ContainsKey(ii.itemData.item1))
                                modifiedResource1 += (long)ii.ModifiedResources.value[ii.itemData.item1];
                            if (modifiedResource1 + ii.itemData.i1c > 0)
                            {
                                DetailItemElementControl item1 = Control.Clone(elementPrefab, false);
                                item1.SetParent(specialItemsContent);
                                item1.image.LoadAsync("invisible");
                                ItemControl itemView = Control.Clone(itemPrefab);
                                itemView.quality = Convert.ToInt32(ii.itemData.i1q);
                                ItemData itemData = null;
                                itemData = Game.instance.data.FindItem(ii.itemData.item1);
                                itemView.data = itemData;
                                itemView.SetParent(item1.image.GetComponent<RectTransform>());
                                item1.rightText.text = (ii.itemData.i1c + modifiedResource1).ToString();
                                itemName = itemData.name;
                                // A quality above 0 puts the localized quality name in front of
                                // the ingredient name and tints the label with that quality's
                                // material.
                                if (itemView.quality > 0)
                                {
                                    itemName = string.Format("{0} {1}", Game.instance.data.GetText(("item_quality_" + itemView.quality)), itemName);
                                    item1.leftText.fontSharedMaterial = qualitiesNameMaterials[itemView.quality];
                                }
                                item1.leftText.text = Utils.FormatTitle(itemName);
                            }
                        }

                        // Works like the first special ingredient but uses item2, i2c and i2q.
                        if (!string.IsNullOrEmpty(ii.itemData.item2))
                        {
                            long modifiedResource2 = 0;
                            if (ii.ModifiedResources.value.ContainsKey(ii.itemData.item2))
                                modifiedResource2 += (long)ii.ModifiedResources.value[ii.itemData.item2];
                            if (modifiedResource2 + ii.itemData.i2c > 0)
                            {
                                DetailItemElementControl item2 = Control.Clone(elementPrefab, false);
                                item2.SetParent(specialItemsContent);
                                item2.image.LoadAsync("invisible");
                                ItemControl itemView2 = Control.Clone(itemPrefab);
                                itemView2.quality = Convert.ToInt32(ii.itemData.i2q);
                                ItemData itemData = null;
                                itemData = Game.instance.data.FindItem(ii.itemData.item2);
                                itemView2.data = itemData;
                                itemView2.SetParent(item2.image.GetComponent<RectTransform>());
                                item2.rightText.text = (ii.itemData.i2c + modifiedResource2).ToString();
                                itemName = itemData.name;
                                if (itemView2.quality > 0)
                                    itemName = string.Format("{0} {1}", Game.instance.data.GetText(("item_quality_" + itemView2.quality)), itemName);
                                item2.leftText.text = Utils.FormatTitle(itemName);
                            }
                        }

                        // A row is added for every discipline entry, with no filtering on its
                        // value.
                        int disciplineLength = 0;
                        foreach (KeyValuePair<string, long> discipline in ii.Disciplines)
                        {
                            DetailItemElementControl info = Control.Clone(elementPrefab, false);
                            info.image.LoadAsync(discipline.Key);
                            info.rightText.text = Utils.abreviateNumber(discipline.Value);
                            info.leftText.text = Utils.FormatTitle(Game.instance.data.GetText(discipline.Key));
                            info.SetParent(disciplinesContent);
                            ++disciplineLength;
                        }
                    }
                    else
                    {
                        // Inventory items that cannot be crafted get an empty bar, no time and no
                        // unlock panel.
                        itemProgress.minValue = 0;
                        itemProgress.maxValue = 1;
                        itemProgress.value = 0;
                        itemProgressText.text = "";
                        timeText.text = "";
                        unavailableTimeImage.gameObject.SetActive(true);
                        UnlockPanel.gameObject.SetActive(false);
                    }

                    // Uses the shown proxy if there is one, or else looks up the proxy for this
                    // item at MinQuality, so the icon and price reflect one quality; with no proxy
                    // the price comes from the static data at MinQuality.
                    InventoryItemProxy inventoryItemProxy = iip ?? Game.instance.user.FindInventoryItemProxyByUid(ii.Uid, ii.MinQuality);
                    if (inventoryItemProxy != null)
                    {
                        itemControl.data = inventoryItemProxy;
                        goldText.text = Utils.FormatNumber(inventoryItemProxy.Price);
                    }
                    else
                    {
                        itemControl.data = ii;
                        itemControl.quality = Convert.ToInt32(ii.MinQuality);
                        goldText.text = Utils.FormatNumber(InventoryItem.FindItemPriceByQuality(ii.itemData, ii.MinQuality));
                    }
                }
                else
                {
                    // For catalog and trade data the icon takes the trade quality when there is
                    // one and otherwise keeps its current quality; the price is computed from the
                    // static data at that quality.
                    if (data is TradeItemData)
                        itemControl.quality = Convert.ToInt32((data as TradeItemData).Quality);
                    itemControl.data         = iData;
 
                    itemProgress.minValue       = 0;
                    itemProgress.maxValue       = 1;
                    itemProgress.value          = 0;
                    itemProgressText.text       = "";
                    timeText.text               = "";
                    unavailableTimeImage.gameObject.SetActive(true);

                    goldText.text               = Utils.FormatNumber(InventoryItem.FindItemPriceByQuality(itemControl.data as ItemData, itemControl.quality));
                }

                // These helpers run after the rows are built because FillEmptySpaces counts the
                // children just added.
                FillEmptySpaces();
                UpdateInventory();
                UpdateFavorite();
                UpdateDisable();

                // Craftable items show info and progress according to their toggles, uncraftable
                // ones replace both with the blueprint notice, and catalog or trade data disables
                // the stats and progress tabs and falls back to the info tab.
                if (ii != null)
                {
                    UpdateStatistics();
                    if (ii.CanCraft)
                    {
                        unlockBlueprintPanel.gameObject.SetActive(false);
                        infoPanel.gameObject.SetActive(infoTabButton.isToggled);
                        progressPanel.gameObject.SetActive(progressTabButton.isToggled);
                        UpdateProgress();
                    }
                    else
                    {
                        progressPanel.gameObject.SetActive(false);
                        infoPanel.gameObject.SetActive(false);
                        unlockBlueprintPanel.gameObject.SetActive(progressTabButton.isToggled || infoTabButton.isToggled);
                    }
                }
                else
                {
                    statsTabButton.interactable = false;
                    progressTabButton.interactable = false;
                    if (statsTabButton.isToggled || progressTabButton.isToggled)
                    {
                        statsTabButton.isToggled = false;
                        progressTabButton.isToggled = false;
                        infoTabButton.isToggled = true;
                        UpdateVisibility();
                    }
                }
            }
        }

        private void UpdateStatistics()
        {
            craftedAmountTitle.text          = Game.instance.text.GetText("stats_crafted_title", true);
            soldInShopAmountTitle.text       = Game.instance.text.GetText("stats_sold_in_shop_title", true);
            soldInTradeAmountTitle.text      = Game.instance.text.GetText("stats_sold_in_trade_title", true);
            lastCraftedDateTitle.text        = Game.instance.text.GetText("stats_last_crafted_title", true);
            unlockDateTitle.text             = Game.instance.text.GetText("stats_unlock_date_title", true);
            rarityTitle.text                 = Game.instance.text.GetText("stats_rarity_title", true);

            craftedAmount.text      = ii.Crafted.ToString();
            soldInShopAmount.text   = ii.SoldCount.ToString();
            soldInTradeAmount.text  = ii.TradedCount.ToString();
            // LastCraft and UnlockDate are milliseconds since Utils.EpochTime; a LastCraft of 0
            // maps back to the epoch itself and shows the never-crafted text.
            DateTime date = Utils.EpochTime.AddMilliseconds(ii.LastCraft);
            lastCraftedDate.text    = date == Utils.EpochTime ? Game.instance.text.GetText("never_crafted", true) : date.ToShortDateString();
            date = Utils.EpochTime.AddMilliseconds(ii.UnlockDate);
            // The unlock date is shown only for craftable items; other items show the not-unlocked
            // text.
            unlockDate.text     = ii.CanCraft ? date.ToShortDateString() : Game.instance.text.GetText("not_unlocked", true);
            rarity.text         = Game.instance.text.GetText("rarity_" + ii.itemData.rare, true);
        }

        private void UpdateProgress()
        {
            Utils.DestroyChildren(progressPanel, true);
            bool isFirstNotCrafted = false;
            // Builds one row for each level from 1 to 5. Reached levels get progress 0, the first
            // unreached level gets the remaining fraction of the main slider, and later levels get
            // 1. For example, a slider from 100 to 250 at 130 gives 1 - 30/150 = 0.8. This relies
            // on OnUpdateUI having set itemProgress for this item first.
            for(int i = 1; i < 6; i++)
            {
                DetailItemProgressControl unlockProgressItem = Control.Clone(detailItemProgressPrefab);
                ItemUnlockData unlock = ii.GetUnlock(i);
                if (unlock.required <= ii.Crafted)
                    unlockProgressItem.progress = 0;
                else
                {
                    if (isFirstNotCrafted == false)
                    {
                        isFirstNotCrafted = true;
                        unlockProgressItem.progress = 1 - ((itemProgress.value - itemProgress.minValue) / (itemProgress.maxValue - itemProgress.minValue));
                    } else
                        unlockProgressItem.progress = 1;
                }
                unlockProgressItem.ii = ii;
                unlockProgressItem.data = unlock;
                unlockProgressItem.SetParent(progressPanel);
            }
        }

        private void FillEmptySpaces()
        {
            // Pads the grids with blank rows up to 6 resources, 8 disciplines and 2 special items;
            // for example, 4 resource rows get 2 blanks. A container already at its size or above
            // gets none, because the loop count is 0 or negative.
            int size = 6 - resourcesContent.childCount;
            for (int i = 0; i < size; i++)
            {
                DetailItemElementControl info = Control.Clone(elementPrefab, false);
                info.SetEmpty();
                info.SetParent(resourcesContent);
            }
            size = 8 - disciplinesContent.childCount;
            for (int i = 0; i < size; i++)
            {
                DetailItemElementControl info = Control.Clone(elementPrefab, false);
                info.SetEmpty();
                info.SetParent(disciplinesContent);
            }
            size = 2 - specialItemsContent.childCount;
            for (int i = 0; i < size; i++)
            {
                DetailItemElementControl info = Control.Clone(elementPrefab, false);
                info.SetEmpty();
                info.SetParent(specialItemsContent);
            }
        }

        private void OnTrash()
        {
            // After the first confirmed trash, each click removes one unit at once with no popup,
            // as long as the proxy still has stock.
            if (_hasTrashedOnce)
            {
                if (iip != null && iip.Quantity > 0)
                {
                    _trashCount++;
                    // Only the local quantity changes here; TrashItems tells the server later, in
                    // one request.
                    iip.InventoryItem.AddQuantityForQuality(-1, iip.Quality);
                    UpdateInventory();
                    Game.instance.soundManager.PlaySound(eSoundId.eSFX_TrashItem, null, eSoundId.eInvalidSoundId);
                }
                return;
            }
            //Confirm trash before any trashing is done.
            PopupUtils.ConfirmPopupShow(Game.instance.text.GetText("trash_item_confirmation_title", true), Game.instance.text.GetText("trash_item_confirmation", true),
                Game.instance.text.GetText("confirm", true), "", delegate() 
            {
                // Runs only on confirm; the flag is set even when nothing could be trashed, so
                // later clicks skip the popup.
                if (iip != null && iip.Quantity > 0)
                {
                    _trashCount++;
                    iip.InventoryItem.AddQuantityForQuality(-1, iip.Quality);
                    UpdateInventory();
                }
                _hasTrashedOnce = true;
                Game.instance.soundManager.PlaySound(eSoundId.eSFX_TrashItem, null, eSoundId.eInvalidSoundId);

            }, null);
        }

        void TrashItems()
        {
            // Sends one DeleteInventoryItems request with this proxy's uid, quality and the count
            // gathered so far; for example, three clicks send quantity 3. NextItem and PrevItem
            // call this before changing data, so the count goes out for the proxy it was gathered
            // on.
            if(_trashCount > 0)
            {
                List<Dictionary<string, string>> items = new List<Dictionary<string,string>>();
                Dictionary<string, string> item = new Dictionary<string,string>();
                item["uid"] = iip.Uid;
                item["quality"] = iip.Quality.ToString();
                item["quantity"] = _trashCount.ToString();
                items.Add(item);
                Game.instance.ServerSend(
                    "command", "DeleteInventoryItems",
                    "items", items
                    );
            }
            _trashCount = 0;
        }

        private void OnExit()
        {
            if (view != null)
            {
                view.ViewClose();
            }
        }

        private void UpdateInventory()
        {
            ViewInventory viewInventory = Game.instance.views.GetView<ViewInventory>();
            ViewDialog viewDialog = Game.instance.views.GetView<ViewDialog>();
            // Trash is offered only inside the inventory view with no dialog open and no context
            // object, for a quality proxy, and when the user may trash items; it is greyed out at
            // zero quantity.
            bool active = viewDialog == null && viewInventory != null && viewInventory.contextObject == null && iip != null && Game.instance.user.CanTrashItems();
            trashButton.gameObject.SetActive(active);
            inventoryText.fontSharedMaterial = normalMat;
            if (active)
                trashButton.interactable = active && iip.Quantity > 0;

            // Shows the proxy's own stock, or TotalQuantity of a bare InventoryItem, using the red
            // material when the value is zero.
            if (iip != null)
            {
                inventoryText.text = Utils.FormatNumber(iip.Quantity);
                inventoryText.fontSharedMaterial = iip.Quantity > 0 ? normalMat : redMat;
            }
            else if (ii != null)
            {
                inventoryText.text = Utils.FormatNumber(ii.TotalQuantity());
                inventoryText.fontSharedMaterial = ii.TotalQuantity() > 0 ? normalMat : redMat;
            }
            else
                inventoryText.text = "0";
        }

        private void UpdateFavorite()
        {
            // Favorites exist only for inventory items, so the button is hidden for catalog and
            // trade data.
            favButton.gameObject.SetActive(ii != null);
            if (ii != null)
                favImage.sprite = ii.IsFavorite ? favoriteSprite : unfavoriteSprite;
        }

        private void OnFavoriteItem()
        {
            if (ii != null)
            {
                // The message is chosen from the state before the flip, the local flag and sprite
                // change at once, and the button stays locked until the server answers.
                bool state = !ii.IsFavorite.value;
                if(ii.IsFavorite.value == false)
                    Game.instance.infoPanel.PushMessage(string.Format(Game.instance.text.GetText("info_item_favorite", true), Utils.FormatTitle(ii.itemData.name)));
                else
                    Game.instance.infoPanel.PushMessage(string.Format(Game.instance.text.GetText("info_item_unfavorite", true), Utils.FormatTitle(ii.itemData.name)));
                favButton.interactable = false;
                ii.IsFavorite.Set(state);
                UpdateFavorite();
                _command.onServerResponseEvent += OnFavoriteResponse;
                _command.Send("command", "FavoriteItem",
                    "itemUid", ii.Uid,
                    "favorite", state
                    );
            }
        }

        private void OnFavoriteResponse()
        {
            favButton.interactable = true;
            _command.onServerResponseEvent -= OnFavoriteResponse;
        }

        private void UpdateDisable()
        {
            // The button is hidden when the user cannot disable items; otherwise it is offered
            // only for a quality proxy, since the toggle and request carry that proxy's quality.
            if (!Game.instance.user.CanDisable())
            {
                disableButton.gameObject.SetActive(false);
                return;
            }
            disableButton.gameObject.SetActive(iip != null);
            if (iip != null)
                disableImage.sprite = iip.IsQualityDisabled ? disabledSprite : undisabledSprite;
        }

        public void OnDisableItem()
        {
            if (iip != null)
            {
                if (iip.IsQualityDisabled)
                    Game.instance.infoPanel.PushMessage(string.Format(Game.instance.text.GetText("info_item_undisable", true), iip.InventoryItem.itemData.name));
                else
                    Game.instance.infoPanel.PushMessage(string.Format(Game.instance.text.GetText("info_item_disable", true), iip.InventoryItem.itemData.name));
                // ToggleQuality changes the state locally, and its return value is what goes to
                // the server as disable.
                bool isDisabled = iip.ToggleQuality();
                disableButton.interactable = false;
                UpdateDisable();
                _command.onServerResponseEvent += OnDisableResponse;
                _command.Send("command", "DisableItem",
                    "itemUid", iip.Uid,
                    "disable", isDisabled,
                    "quality", iip.Quality
                    );
            }
        }

        private void OnDisableResponse()
        {
            _command.onServerResponseEvent -= OnDisableResponse;
            disableButton.interactable = true;
        }

        private void NextItem()
        {
            // Pending trash is sent first because data changes below; the loop then steps
            // cyclically past ItemData entries and inventory entries that are not normal items.
            TrashItems();
            NextIndex();
            while (Game.instance.detailsArray[_currentIndex] is ItemData ||
                (Game.instance.detailsArray[_currentIndex] is InventoryItem && !(Game.instance.detailsArray[_currentIndex] as InventoryItem).IsNormalItem) ||
                (Game.instance.detailsArray[_currentIndex] is InventoryItemProxy && !(Game.instance.detailsArray[_currentIndex] as InventoryItemProxy).InventoryItem.IsNormalItem))
            {
                NextIndex();
            }
            data = Game.instance.detailsArray[_currentIndex];
            // Each newly shown item asks for trash confirmation again.
            _hasTrashedOnce = false;
        }

        private void NextIndex()
        {
            // Wraps to 0 after the last element; for example, with length 5 the index goes from 4
            // to 0.
            _currentIndex++;
            if (_currentIndex >= Game.instance.detailsArray.Length)
                _currentIndex = 0;
        }

        private void PrevItem()
        {
            // Mirrors NextItem but steps backwards with the same skipping rule.
            TrashItems();
            PrevIndex();
            while (Game.instance.detailsArray[_currentIndex] is ItemData ||
                (Game.instance.detailsArray[_currentIndex] is InventoryItem && !(Game.instance.detailsArray[_currentIndex] as InventoryItem).IsNormalItem) ||
                (Game.instance.detailsArray[_currentIndex] is InventoryItemProxy && !(Game.instance.detailsArray[_currentIndex] as InventoryItemProxy).InventoryItem.IsNormalItem))
            {
                PrevIndex();
            }
            data = Game.instance.detailsArray[_currentIndex];
            _hasTrashedOnce = false;
        }

        private void PrevIndex()
        {
            // Wraps from 0 to the last element.
            _currentIndex--;
            if (_currentIndex < 0)
                _currentIndex = Game.instance.detailsArray.Length - 1;
        }

        private void UpdateVisibility()
        {
            // Runs on every tab toggle: the info and progress panels need a craftable inventory
            // item, stats follows only its own toggle, and the blueprint notice fills the info or
            // progress tab for anything not craftable.
            infoPanel.gameObject.SetActive(infoTabButton.isToggled && ii != null && ii.CanCraft);
            progressPanel.gameObject.SetActive(progressTabButton.isToggled && ii != null && ii.CanCraft);
            statsPanel.gameObject.SetActive(statsTabButton.isToggled);
            unlockBlueprintPanel.gameObject.SetActive((progressTabButton.isToggled || infoTabButton.isToggled) && (ii == null || !ii.CanCraft));
        }
    }
}
