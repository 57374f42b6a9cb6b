/*
 * Shows an inventory control as a full-screen window and sets its mode from isFusion and the type
 * of contextObject, which can be a Slot, Customer, Visitor or the strings "request" or "offer".
 * Card taps come back through OnInventoryItemCardSelected. Depending on the mode, it starts
 * crafting, opens item details or a chest, or passes the choice to one of the public callbacks. A
 * craft sends a CraftItem command, then predicts the result locally: it starts the slot's timer,
 * deducts resources and component stock, and may point contextObject at another free slot for the
 * next craft. Favorite and disable toggles change the item at once, send a command through one
 * shared ServerCommand, and re-enable the caller's button when the response arrives. Callers set
 * contextObject, isFusion, useTrade and itemRestriction before showing, because OnViewShow reads
 * them to pick the mode.
 */
using System;

namespace Bellanor
{
    public class ViewInventory : View
    {
        /// <summary>
        /// One ServerCommand serves both favorite and disable requests. Each handler subscribes
        /// before sending and unsubscribes in its own response callback.
        /// </summary>
        private ServerCommand _command = new ServerCommand();
        public MissingComponentsControl missingComponentsPrefab;
        /// <summary>
        /// When true, this wins over every contextObject value and selects Fusion mode.
        /// </summary>
        public bool isFusion;
        public InventoryControl inventoryControlPrefab;
        /// <summary>
        /// A new control is cloned on each show; OnViewShutdown assumes it exists, so shutdown
        /// needs OnViewShow to have run.
        /// </summary>
        private InventoryControl inventoryControl;

        /// <summary>
        /// Raised for a proxy card in Visitor, Quest, TradeOffer and Fusion modes.
        /// </summary>
        public System.Action<InventoryItemProxy> onInventoryItemProxySelected;
        /// <summary>
        /// Raised only in TradeRequest mode, for an ItemData card.
        /// </summary>
        public System.Action<ItemData> onItemDataSelected;
        /// <summary>
        /// Raised only in QuestTrade mode, for a TradeItemData card.
        /// </summary>
        public System.Action<TradeItemData> onTradeItemDataSelected;
        /// <summary>
        /// Button re-enable callbacks held while a favorite or disable request is pending. A new
        /// request first calls any held callback, so one is stored per kind at a time.
        /// </summary>
        private System.Action _reEnableFavBtn;
        private System.Action _reEnableDisBtn;

        /// <summary>
        /// Decides the control mode and, in Craft mode, the target slot. The crafting code
        /// reassigns it so later crafts go to a different slot.
        /// </summary>
        public object contextObject { get; set; }

        /// <summary>
        /// Passed to the control only in the Quest and QuestTrade modes.
        /// </summary>
        public string itemRestriction { get; set; }

        public bool useTrade { get; set; }

        /// <summary>
        /// Typed view over contextObject; like hero, visitor and trade below, it yields null when
        /// contextObject is not of its type.
        /// </summary>
        private Slot slot
        {
            get
            {
                if (contextObject is Slot)
                {
                    return contextObject as Slot;
                }
                return null;
            }
        }

        private Customer hero
        {
            get
            {
                if (contextObject is Customer)
                {
                    return contextObject as Customer;
                }
                return null;
            }
        }

        private Visitor visitor
        {
            get
            {
                if (contextObject is Visitor)
                {
                    return contextObject as Visitor;
                }
                return null;
            }
        }

        /// <summary>
        /// String form of the context, which OnViewShow compares with "request" and "offer".
        /// </summary>
        private string trade
        {
            get
            {
                if (contextObject is string)
                {
                    return contextObject as string;
                }
                return null;
            }
        }

        protected override void OnViewShutdown()
        {
            // Undoes the subscription and the full-screen window made in OnViewShow.
            inventoryControl.onInventoryItemCardSelected -= OnInventoryItemCardSelected;

            WindowManager.instance.RemoveCurrentFullScreenWindow();
        }

        protected override void OnViewShow()
        {
            inventoryControl = Control.Clone(inventoryControlPrefab, true);
            inventoryControl.onInventoryItemCardSelected += OnInventoryItemCardSelected;
            WindowManager.instance.SetFullScreenWindow( inventoryControl );

            // Checks run in this order: isFusion first, then no context gives plain Inventory,
            // then the typed contexts. If none matches, for example a string other than "request"
            // or "offer", the cloned control keeps its default mode.
            if (isFusion)
            {
                inventoryControl.mode = InventoryControl.Mode.Fusion;
            }
            else if (contextObject == null)
            {
                inventoryControl.mode = InventoryControl.Mode.Inventory;
            }
            else if (slot != null)
            {
                inventoryControl.mode = InventoryControl.Mode.Craft;
            }
            else if (hero != null)
            {
                // With a hero, useTrade picks QuestTrade or Quest; the hero and restriction are
                // passed to the control only on this branch.
                inventoryControl.mode = useTrade ? InventoryControl.Mode.QuestTrade : InventoryControl.Mode.Quest;
                inventoryControl.hero = hero;
                inventoryControl.itemRestriction = itemRestriction;
            }
            else if (visitor != null)
            {
                inventoryControl.mode = InventoryControl.Mode.Visitor;
                inventoryControl.visitor = visitor;
            }
            else if (trade == "request")
            {
                inventoryControl.mode = InventoryControl.Mode.TradeRequest;
            }
            else if (trade == "offer")
            {
                inventoryControl.mode = InventoryControl.Mode.TradeOffer;
            }

            // Refresh runs after mode and context are set, and the list is then rebuilt so the
            // cards reflect them.
            inventoryControl.Refresh();
            inventoryControl.inventoryCards.listView.UpdateList();
        }

        /// <summary>
        /// Does nothing unless the item can be crafted and the context is a slot. If
        /// GetHighestComponentsQuality is above zero, a confirm popup naming that quality appears
        /// and the craft is sent only from its confirm callback; otherwise the craft is sent at
        /// once.
        /// </summary>
        public void CraftItem( InventoryItem ii, bool useGems = false, bool useAuto = false )
        {
            if (ii == null || !ii.CanCraft) return;
            if (slot == null) return;

            int higherQuality = ii.GetHighestComponentsQuality();
            if (higherQuality > 0)
            {
                var confirmPopup = PopupUtils.ConfirmPopupShow(Game.instance.text.GetText("using_higher_quality_top"), string.Empty, Game.instance.text.GetText("craft"), string.Empty, () => SendCraftItem(ii, useGems, useAuto));
                confirmPopup.config.topBody = Game.instance.text.GetText("using_higher_quality_craft");
                confirmPopup.config.bottomBody = Utils.FormatTitle(Game.instance.text.GetText($"{ContentData.T.item_quality_}{higherQuality}"));
                // The material is indexed by quality number; for example, a highest quality of 2
                // uses qualitiesMat[2].
                confirmPopup.config.bottomBodyMat = confirmPopup.qualitiesMat[higherQuality];
                return;
            }

            SendCraftItem(ii, useGems, useAuto);
        }

        /// <summary>
        /// With multicraft on, the view stays open and contextObject moves to a next free slot so
        /// another item can be queued. With it off, one craft starts and the view closes.
        /// </summary>
        private void SendCraftItem(InventoryItem ii, bool useGems = false, bool useAuto = false)
        {
            if (Game.instance.settingsManager.multicraftEnabled)
            {
                // The quality prefix is added only when MinQuality is above zero; for example,
                // MinQuality 2 puts the item_quality_2 text and a space before the name.
                string minQualityString = ii.MinQuality > 0 ? Game.instance.data.GetText(ContentData.T.item_quality_ + ii.MinQuality.ToString()) + " " : string.Empty;
                string itemName = string.Format("{0}{1}", Utils.FormatTitle(minQualityString), Utils.FormatTitle(ii.itemData.name));

                Game.instance.infoPanel.PushMessage(string.Format(Game.instance.text.GetText("crafting_started"), itemName), InfoPanel.MessageType.Info);

                // A manual craft does not use an auto slot. The context switches to a free slot if
                // FindFreeSlot finds one, and otherwise stays on the current slot.
                if (slot.Auto && !useAuto)
                {
                    Slot newSlot = Game.instance.user.FindFreeSlot();
                    contextObject = newSlot != null ? newSlot : slot;
                }

                //massively mock gems spending
                if (useAuto && !slot.Auto)
                {
                    // The deduction is local only; the server request itself carries useAuto and
                    // useGems.
                    Game.instance.user.Gems.Set(Game.instance.user.Gems - Game.instance.data.Constants.autoCraftPriceOnce);
                }

                //only the initial request is really needed. The rest is just mocking.
                BeginCrafting(slot, ii, useGems, useAuto); 

                // After starting, the context moves on. Auto crafts prefer a free auto slot and
                // manual crafts a free slot, and both fall back to FindFreeSlot(false).
                if (useAuto)
                {
                    Slot autoSlot = Game.instance.user.FindFreeAutoSlot();
                    contextObject = autoSlot != null ? autoSlot : Game.instance.user.FindFreeSlot(false);
                }
                else
                {
                    Slot newSlot = Game.instance.user.FindFreeSlot();
                    contextObject = newSlot != null ? newSlot : Game.instance.user.FindFreeSlot(false);
                }

                // With no slot left the view closes; otherwise it stays open for the next craft.
                if (slot == null) ViewClose();

                return;
            }

            //massively mock gems spending
            if (useAuto && !slot.Auto)
            {
                Game.instance.user.Gems.Set(Game.instance.user.Gems - Game.instance.data.Constants.autoCraftPriceOnce);
            }

            // Same slot switch as the multicraft path, but here a single craft starts and the view
            // then closes.
            if (!useAuto && slot.Auto)
            {
                Slot newSlot = Game.instance.user.FindFreeSlot();
                contextObject = newSlot != null ? newSlot : slot;
            }

            BeginCrafting(slot, ii, useGems, useAuto);

            ViewClose();
        }

        /// <summary>
        /// Sends the craft request, then applies its expected result locally so the UI updates
        /// without waiting. It skips a missing slot or item, or a slot that already has a Uid or
        /// Type set.
        /// </summary>
        private void BeginCrafting( Slot slot, InventoryItem ii, bool useGems, bool useAuto )
        {
            if (slot == null) return;
            if (!string.IsNullOrEmpty(slot.Uid)) return;
            if (!string.IsNullOrEmpty(slot.Type)) return;
            if (ii == null) return;
            Game.instance.ServerSend( "command", "CraftItem", "object", ii.Uid, "slot", slot.Index, "useAuto", useAuto, "useGems", useGems );
            // Stores the craft time as milliseconds elapsed since Utils.EpochTime.
            ii.LastCraft.TrySetValue((System.DateTime.UtcNow - Utils.EpochTime).TotalMilliseconds);

            //handle predictive stuff

            long ticks = Convert.ToInt64(ii.craftingTime);

            // The crafting time is passed both raw and integer-divided by 1000; for example, a
            // craftingTime of 60000 passes 60000 and 60.
            slot.BeginCrafting("item", ii.Uid, 0, ticks, ticks / 1000, true);
            slot.UsingAuto.Set(useAuto);

            // Requirements for one craft are deducted after the slot has started.
            PredictCraftRequirements(ii, useAuto);
        }

        /// <summary>
        /// Subtracts one craft's requirements from local user state, batched between BeginUpdate
        /// and EndUpdate on the resources context. Resource requirements lower the stored amount,
        /// and all other requirements are taken from item stock by PredictCraftItemRequirement.
        /// </summary>
        private void PredictCraftRequirements(InventoryItem ii, bool useAuto)
        {
            Game.instance.user.Resources.context.BeginUpdate();
            foreach (var req in ii.BuildRequirements(1, useAuto).Values)
            {
                if (req.type == InventoryItem.Requirement.Type.Resource)
                {
                    Resource resource = Game.instance.user.FindResourceByUid(req.uid);
                    resource.Stored.Set(resource.Stored - req.quantity);
                }
                else
                {
                    PredictCraftItemRequirement(req.uid, req.quantity, req.quality);
                }
            }
            Game.instance.user.Resources.context.EndUpdate();
        }

        /// <summary>
        /// Takes reqQuantity of an item starting at reqQuality and moving up one quality at a time
        /// through QUALITY5, so higher-quality stock covers a shortfall. InventoryCount drops by
        /// the same amounts. For example, needing 3 at quality 1, with 2 held at quality 1 and 5 at
        /// quality 2, takes 2 and then 1. Anything still needed after QUALITY5 is left undeducted.
        /// </summary>
        private void PredictCraftItemRequirement(string reqUid, long reqQuantity, long reqQuality)
        {
            while (reqQuantity > 0 && reqQuality <= InventoryItem.QUALITY5)
            {
                //short-circuit the fusion
                InventoryItemProxy reqItemProxy = Game.instance.user.FindInventoryItemProxyByUid(reqUid, reqQuality);
                if (reqItemProxy != null && reqItemProxy.Quantity > 0)
                {
                    if (reqItemProxy.Quantity >= reqQuantity)
                    {
                        reqItemProxy.InventoryItem.AddQuantityForQuality(-reqQuantity, reqQuality);
                        Game.instance.user.InventoryCount.Set(Game.instance.user.InventoryCount - reqQuantity);
                        reqQuantity = 0;
                    }
                    else
                    {
                        reqQuantity -= reqItemProxy.Quantity;
                        Game.instance.user.InventoryCount.Set(Game.instance.user.InventoryCount - reqItemProxy.Quantity);
                        reqItemProxy.InventoryItem.AddQuantityForQuality(-reqItemProxy.Quantity, reqQuality);
                    }

                    // Items whose type is "si" also get LastCraft stamped with the current time
                    // when their stock is used.
                    if (reqItemProxy.InventoryItem.itemData.type.Equals( "si"))
                    {
                        reqItemProxy.InventoryItem.LastCraft.Set(Utils.MsSinceEpoch());
                    }
                }
                reqQuality++;
            }
        }

        /// <summary>
        /// Flips the favorite flag locally at once, shows a message for the new state and sends
        /// FavoriteItem with the new value. A button callback left from an earlier request is
        /// called first, so that button is re-enabled before the new one is stored. A null item is
        /// ignored.
        /// </summary>
        public void FavoriteItem(InventoryItem ii, System.Action reEnableButton)
        {
            if (ii != null)
            {
                bool value = !ii.IsFavorite.value;
                if (!ii.IsFavorite.value)
                {
                    Game.instance.infoPanel.PushMessage(string.Format(Game.instance.text.GetText("info_item_favorite"), ii.itemData.name),InfoPanel.MessageType.Info);
                }
                else
                {
                    Game.instance.infoPanel.PushMessage(string.Format(Game.instance.text.GetText("info_item_unfavorite"), ii.itemData.name),InfoPanel.MessageType.Info);
                }
                if (_reEnableFavBtn != null)
                {
                    _reEnableFavBtn();
                    _reEnableFavBtn = null;
                }
                _reEnableFavBtn = reEnableButton;

                ii.IsFavorite.Set(value);
                // Subscribed once per request and removed again in OnFavoriteItem.
                _command.onServerResponseEvent += OnFavoriteItem;
                _command.Send("command", "FavoriteItem", "itemUid", ii.Uid, "favorite", value);
            }
        }

        /// <summary>
        /// Server response handler: it re-enables the stored button, unsubscribes itself and
        /// refreshes the cards so the favorite marks update.
        /// </summary>
        void OnFavoriteItem()
        {
            if (_reEnableFavBtn != null)
            {
                _reEnableFavBtn();
                _reEnableFavBtn = null;
            }
            _command.onServerResponseEvent -= OnFavoriteItem;
            inventoryControl.inventoryCards.RefreshItems();
        }

        /// <summary>
        /// Toggles whether this proxy's quality is disabled. The message reflects the state before
        /// the toggle, and the command sends the state after it along with the quality. A null
        /// proxy is ignored.
        /// </summary>
        public void DisableItem(InventoryItemProxy iip, System.Action reEnableButton)
        {
            if (iip != null)
            {
                if (iip.IsQualityDisabled)
                {
                    Game.instance.infoPanel.PushMessage(string.Format(Game.instance.text.GetText("info_item_undisable"), iip.InventoryItem.itemData.name),InfoPanel.MessageType.Info);
                }
                else
                {
                    Game.instance.infoPanel.PushMessage(string.Format(Game.instance.text.GetText("info_item_disable"), iip.InventoryItem.itemData.name),InfoPanel.MessageType.Info);
                }
                if (_reEnableDisBtn != null)
                {
                    _reEnableDisBtn();
                    _reEnableDisBtn = null;
                }
                _reEnableDisBtn = reEnableButton;
                iip.ToggleQuality();
                _command.onServerResponseEvent += OnDisableItem;
                _command.Send("command", "DisableItem", "itemUid", iip.Uid, "disable", iip.IsQualityDisabled, "quality", iip.Quality);
            }
        }

        /// <summary>
        /// Response handler for DisableItem. Unlike OnFavoriteItem, it does not refresh the cards.
        /// </summary>
        void OnDisableItem()
        {
            if (_reEnableDisBtn != null)
            {
                _reEnableDisBtn();
                _reEnableDisBtn = null;
            }
            _command.onServerResponseEvent -= OnDisableItem;
        }

        /// <summary>
        /// Routes a card tap by the control's mode and the type of card data; any other pairing is
        /// ignored. Non-null data is treated as a CardInfo.
        /// </summary>
        private void OnInventoryItemCardSelected( object iiCardData)
        {
            if (iiCardData == null)
            {
                return;
            }

            InventoryItemCardControl.CardInfo cardInfo = iiCardData as InventoryItemCardControl.CardInfo;
            if (inventoryControl.mode == InventoryControl.Mode.Craft && cardInfo.data is InventoryItem)
            {
                InventoryItem item = cardInfo.data as InventoryItem;
                // While ForceSelectItem is set, taps on any other item are ignored.
                if (Game.instance.user.ForceSelectItem != null && item.Uid != Game.instance.user.ForceSelectItem)
                {
                    return;
                }

                // With all requirements held and no forced auto-craft, crafting starts directly.
                // Otherwise a craftable item opens the missing components window, and
                // forceAutoCraft is cleared so it applies to this tap only.
                if (item.HaveRequirements() && !cardInfo.forceAutoCraft)
                {
                    CraftItem(item);
                }
                else if (item.CanCraft)
                {
                    cardInfo.forceAutoCraft = false;
                    
                    MissingComponentsControl missingComponents = Control.Clone(missingComponentsPrefab, false);
                    missingComponents.inventoryItem = item;
                    // On a non-auto slot, the context switches to a free auto slot if there is
                    // one, and otherwise stays on the current slot.
                    if (!slot.Auto)
                    {
                        Slot newSlot = Game.instance.user.FindFreeAutoSlot();
                        contextObject = newSlot != null ? newSlot : slot;
                    }

                    missingComponents.slot = slot;
                    WindowManager.instance.SetFullScreenWindow(missingComponents);
                }
            }
            else if (inventoryControl.mode == InventoryControl.Mode.Visitor && cardInfo.data is InventoryItemProxy)
            {
                Utils.Fire(onInventoryItemProxySelected, cardInfo.data as InventoryItemProxy);
            }
            else if (inventoryControl.mode == InventoryControl.Mode.Inventory && cardInfo.data is InventoryItemProxy)
            {
                if (!Game.instance.user.CanViewItemInfo())
                {
                    return;
                }

                InventoryItemProxy itemProxy = cardInfo.data as InventoryItemProxy;
                // Normal items open the detail view; "ch" items with stock start opening a chest.
                if (itemProxy.InventoryItem.IsNormalItem)
                {
                    ViewDetail viewDetail = Game.instance.views.ViewCreate<ViewDetail>();
                    viewDetail.item = itemProxy;
                    viewDetail.ViewShow();
                }
                else if (itemProxy.InventoryItem.itemData.type.Equals("ch") && itemProxy.Quantity > 0)
                {
                    if (!Game.instance.user.CanOpenInventoryCardChest())
                    {
                        return;
                    }

                    // For a uid starting with "key", the chest is looked up by the proxy uid after
                    // its first underscore; for example, key_abc looks up abc. With no underscore,
                    // the whole uid is used. If that chest is missing or empty, a message is shown
                    // and nothing opens.
                    if (itemProxy.InventoryItem.itemData.uid.StartsWith("key"))
                    {
                        itemProxy = Game.instance.user.FindInventoryItemProxyByUid(itemProxy.Uid.Substring(itemProxy.Uid.IndexOf('_') + 1));
                        if (itemProxy == null || itemProxy.Quantity == 0)
                        {
                            Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("key_missing_chest"),InfoPanel.MessageType.Info);
                            return;
                        }
                    }

                    // The chest is stored on Game before the view closes and the state machine
                    // moves to StateChest.
                    Game.instance.currentChestOpening = itemProxy;

                    ViewClose();
                    Game.instance.gameMachine.TransitionTo<StateChest>();
                }
            }
            else if (inventoryControl.mode == InventoryControl.Mode.Quest && cardInfo.data is InventoryItemProxy)
            {
                Utils.Fire(onInventoryItemProxySelected, cardInfo.data as InventoryItemProxy);
            }
            else if (inventoryControl.mode == InventoryControl.Mode.QuestTrade && cardInfo.data is TradeItemData)
            {
                Utils.Fire(onTradeItemDataSelected, cardInfo.data as TradeItemData);
            }
            else if (inventoryControl.mode == InventoryControl.Mode.TradeOffer && cardInfo.data is InventoryItemProxy)
            {
                Utils.Fire(onInventoryItemProxySelected, cardInfo.data as InventoryItemProxy);
            }
            else if (inventoryControl.mode == InventoryControl.Mode.TradeRequest && cardInfo.data is ItemData)
            {
                Utils.Fire(onItemDataSelected, cardInfo.data as ItemData);
            }
            else if (inventoryControl.mode == InventoryControl.Mode.Fusion && cardInfo.data is InventoryItemProxy)
            {
                Utils.Fire(onInventoryItemProxySelected, cardInfo.data as InventoryItemProxy);
            }
        }
    }
}
