/*
 * Shows a confirmation popup for one trade item and sends the player's gold or gems choice to the
 * server. The data setter keeps a GetTradeItemEvent listener attached only while trade data is
 * present. OnUpdateUI fills the labels and decides which of the two currency buttons is usable for
 * the current tradeMode. A click goes through OnGems or OnGold to TradePurchase in Offer mode or
 * TradeFulfill in Request mode, and both send through the shared _command. The server response
 * either fires onAction or, after an error such as the trade already being gone, asks for the item
 * again; that reply comes back through OnGetItem and redraws the popup.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

using Prime31;

using TMPro;

namespace Bellanor
{
    public class TradeConfirmation : ObjectControl
    {
        public ButtonController exitButton;
        public ButtonController gemsButton;
        public ButtonController goldButton;
        public RectTransform gemsMinLevelContent;
        public TextMeshProUGUI gemsMinLevel;
        public TextMeshProUGUI inBetweenText;
        public TextMeshProUGUI topText;
        public TextMeshProUGUI itemName;
        public RectTransform itemContent;
        public ItemControl itemPrefab;
        /// <summary>
        /// Created from itemPrefab on the first OnUpdateUI that has trade data, then reused on
        /// every later redraw.
        /// </summary>
        private ItemControl itemControl;
        public TextMeshProUGUI itemLevel;
        public TextMeshProUGUI itemPrice;
        public TextMeshProUGUI tradeQuantityLeft;
        public TextMeshProUGUI inventoryQuantity;
        public ImageLoader itemType;
        public Material[] qualitiesMaterials;
        public Material defaultMat;
        public Material redMat;
        public ConfirmGemsPurchaseControl confirmControl;

        public Action<Dictionary<String, object>> onTradeItemDataChange { get; set; }
        public Action<bool> onExit { get; set; }
        public Action onAction { get; set; }
        public TradeControl.Mode tradeMode { get; set; }

        /// <summary>
        /// Shared by purchase and fulfill sends; each send adds OnServerResponse to it, and
        /// OnServerResponse removes itself again.
        /// </summary>
        private ServerCommand _command = new ServerCommand();
        private ServerCommand _refreshCommand = new ServerCommand();

        /// <summary>
        /// Becomes true once any purchase or fulfill is sent, and is passed to onExit so the caller
        /// can tell whether trade data may have changed.
        /// </summary>
        private bool _hasDataChanged = false;
        private ItemData _iData;
        /// <summary>
        /// Set by OnTradeAlreadyGone and cleared when the refresh reply arrives; while true,
        /// OnServerResponse refreshes the item instead of firing onAction.
        /// </summary>
        private bool _isLastActionError = false;

        /// <summary>
        /// Null both when data is null and when data is not a TradeItemData.
        /// </summary>
        private TradeItemData tData { get { return (data as TradeItemData); } }
        public override object data
        {
            get
            {
                return base.data;
            }
            // Removing the listener before the assignment and adding it after keeps at most one
            // GetTradeItemEvent subscription, and assigning null leaves none.
            set
            {
                if (data != null)
                    Game.instance.serverEventDispatcher.RemoveListener<GetTradeItemEvent>(OnGetItem);

                base.data = value;

                if (data != null)
                    Game.instance.serverEventDispatcher.AddListener<GetTradeItemEvent>(OnGetItem, NetworkEventDispatcher.Priority.Normal);
            }
        }

        protected override void Start()
        {
            base.Start();

            exitButton.onClick.AddListener(OnExit);
            gemsButton.onClick.AddListener(OnGems);
            goldButton.onClick.AddListener(OnGold);

            Game.instance.soundManager.PlaySound(eSoundId.eSFX_MenuOpen);

            // Unlike the GetTradeItemEvent listener, this one stays attached for the whole life of
            // the popup.
            Game.instance.serverEventDispatcher.AddListener<TradeAlreadyGoneEvent>(OnTradeAlreadyGone, NetworkEventDispatcher.Priority.Normal);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            exitButton.onClick.RemoveListener(OnExit);
            gemsButton.onClick.RemoveListener(OnGems);
            goldButton.onClick.RemoveListener(OnGold);

            // Fired here so that closing by any path still reports changes; OnExit clears onExit
            // first, so it is not passed again from here.
            Utils.Fire(onExit, _hasDataChanged);
            Game.instance.serverEventDispatcher.RemoveListener<GetTradeItemEvent>(OnGetItem);
            Game.instance.serverEventDispatcher.RemoveListener<TradeAlreadyGoneEvent>(OnTradeAlreadyGone);
        }

        void OnTradeAlreadyGone(object sender, NetworkEventDispatcher.EventArgs args)
        {
            _isLastActionError = true;
            RefreshItem();
        }

        protected override void OnUpdateUI()
        {
            // Any mode other than Request, MyStuff included, uses the offer title key.
            string text = tradeMode == TradeControl.Mode.Request ? "request" : "offer";
            topText.text = Game.instance.text.GetText("trade_" + text + "_confirmation_title");
            inBetweenText.text = Game.instance.text.GetText("or");

            if (tData != null)
            {
                // Cached for OnGems and OnGold, which do nothing while it is null.
                _iData = Game.instance.data.FindItem(tData.ItemUid);

                if (itemControl == null)
                {
                    itemControl = ItemControl.Clone<ItemControl>(itemPrefab, true);
                    itemControl.SetParent(itemContent);
                }

                itemControl.quality = Convert.ToInt32(tData.Quality);
                itemControl.data = Game.instance.data.FindItem(tData.ItemUid);
                itemLevel.text = _iData.level.ToString();
                // Types "ch" and "si" show no price; other items show the price for the trade's
                // quality, abbreviated.
                itemPrice.text = _iData.type == "ch" || _iData.type == "si" ? string.Empty : Utils.abreviateNumber(InventoryItem.FindItemPriceByQuality(_iData, tData.Quality));
                itemType.LoadAsync("itemtype_" + _iData.type);
                itemName.text = Utils.FormatTitle(string.Format("{0} {1}", tData.Quality > 0 ? Game.instance.data.GetText("item_quality_" + tData.Quality) : string.Empty, _iData.name));
                // Quality is used directly as an index here, so it must be a valid index into
                // qualitiesMaterials.
                itemName.fontSharedMaterial = qualitiesMaterials[tData.Quality];
                tradeQuantityLeft.text = "x" + tData.Count;

                goldButton.text = tData.Gold > 0 ? Utils.abreviateNumber(tData.Gold) : string.Empty;
                gemsButton.text = tData.Gems > 0 ? Utils.abreviateNumber(tData.Gems) : string.Empty;

                // A null result shows 0 in red and, in Request mode, disables both buttons below.
                InventoryItemProxy inInventoryItem = Game.instance.user.FindInventoryItemProxy(tData.ItemUid, tData.Quality);

                if (inInventoryItem != null)
                {
                    inventoryQuantity.text = string.Format("{0}", inInventoryItem.Quantity);
                    inventoryQuantity.fontSharedMaterial = defaultMat;
                }
                else
                {
                    inventoryQuantity.text = "0";
                    inventoryQuantity.fontSharedMaterial = redMat;
                }

                if (tradeMode == TradeControl.Mode.Offer)
                {
                    // Gold needs a non-zero price the player can pay, e.g. 100 gold against a
                    // price of 150 disables it. Gems are checked only for a non-zero price here;
                    // the balance is checked in OnGems, so a shortage opens the missing-gems popup
                    // rather than greying out the button.
                    goldButton.interactable = Game.instance.user.Gold >= tData.Gold && tData.Gold != 0;
                    gemsButton.interactable = tData.Gems != 0;

                    // Below tradeGemsMinLevel, a player who has never bought gems cannot pay with
                    // gems, and the required level is shown.
                    if (Game.instance.user.Level < Game.instance.data.constants.tradeGemsMinLevel && !Game.instance.user.HasBoughtGems)
                    {
                        gemsButton.interactable = false;
                        gemsMinLevelContent.gameObject.SetActive(true);
                        gemsMinLevel.text = Game.instance.data.constants.tradeGemsMinLevel.ToString();
                    }
                }
                else if (tradeMode == TradeControl.Mode.Request)
                {
                    // Fulfilling a request needs a matching inventory item and a positive price in
                    // that currency.
                    goldButton.interactable = inInventoryItem != null && tData.Gold > 0;
                    gemsButton.interactable = inInventoryItem != null && tData.Gems > 0;
                }
            }
            else
            {
                // With no trade data, every label is cleared and both buttons are disabled.
                itemLevel.text = string.Empty;
                itemPrice.text = string.Empty;
                itemType.LoadAsync("invisible");
                itemName.text = string.Empty;
                tradeQuantityLeft.text = string.Empty;
                inventoryQuantity.text = string.Empty;
                goldButton.text = string.Empty;
                gemsButton.text = string.Empty;
                gemsMinLevel.text = string.Empty;
                goldButton.interactable = false;
                gemsButton.interactable = false;
            }
        }

        private void OnGems()
        {
            if (_iData == null)
                return;

            if (tradeMode == TradeControl.Mode.Offer)
            {
                InventoryItem inInv = Game.instance.user.FindInventoryItemByUid(_iData.uid);
                long totalCap = Game.instance.user.StorageCapacity;
                // Free inventory slots left.
                long countDiff = totalCap - Game.instance.user.InventoryCount;
                long cost = tData.Gems;

                // Since && binds tighter than ||, there are three cases. With capacity 40 and
                // InventoryCount 40, countDiff is 0, so an item of any other type is refused. A
                // "si" item passes while none is held or its held quantity Q is below 40. A "ch"
                // item always passes.
                if ((_iData.type != "si" && countDiff > 0 || (_iData.type == "si" && (inInv == null || inInv.Q < totalCap)) || _iData.type == "ch") )
                {
                    // Even with enough gems, the purchase is sent only when the player chooses
                    // Confirm in the dialog.
                    if (Game.instance.user.Gems >= cost)
                    {
                        confirmControl.gameObject.SetActive(true);
                        confirmControl.Init(delegate(ConfirmGemsPurchaseControl.DialogResult result)
                        {
                            if (result == ConfirmGemsPurchaseControl.DialogResult.Confirm)
                            {
                                Analytics.LogEvent(string.Format("Gems:Purchase:Trade:{0}", cost));
                                TradePurchase(true);
                            }
                        });
                    }
                    else
                    {
                        PopupUtils.MissingGemsShow();
                    }
                }
                else
                {
                    if (_iData.type == "si")
                        Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("warning_trade_si_full"), InfoPanel.MessageType.Error);
                    else
                        Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("warning_inventory_full"), InfoPanel.MessageType.Error);
                }
            }
            else if (tradeMode == TradeControl.Mode.Request)
            {
                // Request mode skips the capacity check and the gems dialog; TradeFulfill may
                // still ask for confirmation itself.
                Analytics.LogEvent(string.Format("Gems:RequestFulfilled:Trade:{0}", tData.Gems));
                TradeFulfill(true);
                Game.instance.soundManager.PlaySound(eSoundId.eSFX_CollectGems);
            }
        }

        private void OnGold()
        {
            if (_iData == null)
                return;

            if (tradeMode == TradeControl.Mode.Offer)
            {
                InventoryItem inInv = Game.instance.user.FindInventoryItemByUid(_iData.uid);
                long totalCap = Game.instance.user.StorageCapacity;
                long countDiff = totalCap - Game.instance.user.InventoryCount;

                if ((_iData.type != "si" && countDiff > 0 || (_iData.type == "si" && (inInv == null || inInv.Q < totalCap)) || _iData.type == "ch") )
                {
                    // A gold purchase has no confirmation step, and the coin sound plays at send
                    // time, not on the server reply.
                    TradePurchase(false);
                    Game.instance.soundManager.PlaySound(eSoundId.eSFX_CollectCoins);
                }
                else
                {
                    if (_iData.type == "si")
                        Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("warning_trade_si_full"), InfoPanel.MessageType.Error);
                    else
                        Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("warning_inventory_full"), InfoPanel.MessageType.Error);
                }
            }
            else if (tradeMode == TradeControl.Mode.Request)
            {
                TradeFulfill(false);
                Game.instance.soundManager.PlaySound(eSoundId.eSFX_CollectCoins);
            }
        }

        private void TradePurchase(bool useGems)
        {
            // The handler is attached before Send so that the reply reaches it; the static flag
            // records that the pending action is a purchase, for TradeAlreadyGoneEvent to read.
            _command.onServerResponseEvent += OnServerResponse;
            TradeAlreadyGoneEvent.isLastActionPurchase = true;
            // The cost sent is the price in the chosen currency.
            _command.Send(new object[] { "command", "TradePurchase", "itemUid", tData.ItemUid, "itemQuality", tData.Quality, "useGems", useGems, "cost", (useGems ? tData.Gems : tData.Gold) });
            _hasDataChanged = true;
        }

        private void TradeFulfill(bool useGems)
        {
            // The found item's Quality can be higher than the requested one, which is handled
            // below; if nothing is found, no command is sent.
            InventoryItemProxy iip = Game.instance.user.FindInventoryItemProxy(tData.ItemUid, tData.Quality);

            if (iip != null)
            {
                // TradedCount is raised locally before anything is sent, including before the
                // higher-quality confirmation.
                iip.InventoryItem.TradedCount.Set(iip.InventoryItem.TradedCount + 1);

                // When a better-quality item would be given, the send happens only inside the
                // confirmation callback. usedItemQuality tells the server which quality is handed
                // over. The popup's texts and quality material are filled in through config after
                // it is created.
                if (iip.Quality > tData.Quality)
                {
                    AlertPopupControl completeControl = PopupUtils.ConfirmPopupShow(Game.instance.text.GetText("using_higher_quality_top"), string.Empty, Game.instance.text.GetText("confirm"), String.Empty, delegate()
                    {
                        if (useGems)
                            Game.instance.soundManager.PlaySound(eSoundId.eSFX_CollectGems);
                        else
                            Game.instance.soundManager.PlaySound(eSoundId.eSFX_CollectCoins);

                        _command.onServerResponseEvent += OnServerResponse;
                        TradeAlreadyGoneEvent.isLastActionPurchase = false;
                        _command.Send(new object[] { "command", "TradeFulfill", "itemUid", tData.ItemUid, "itemQuality", tData.Quality, "useGems", useGems, "cost", (useGems ? tData.Gems : tData.Gold), "usedItemQuality", iip.Quality });
                        _hasDataChanged = true;
                        // Both buttons are disabled after sending so the same trade cannot be
                        // fulfilled again while the reply is pending.
                        goldButton.interactable = false;
                        gemsButton.interactable = false;
                    });
                    completeControl.config.topBody = Game.instance.text.GetText("using_higher_quality_fulfill");
                    completeControl.config.bottomBody = Utils.FormatTitle(Game.instance.text.GetText("item_quality_" + iip.Quality));
                    completeControl.config.bottomBodyMat = completeControl.qualitiesMat[iip.Quality];
                }
                else
                {
                    // Same send as the confirmed branch, without a prompt, for an item of exactly
                    // the requested quality.
                    _command.onServerResponseEvent += OnServerResponse;
                    TradeAlreadyGoneEvent.isLastActionPurchase = false;
                    _command.Send(new object[] { "command", "TradeFulfill", "itemUid", tData.ItemUid, "itemQuality", tData.Quality, "useGems", useGems, "cost", (useGems ? tData.Gems : tData.Gold), "usedItemQuality", iip.Quality });
                    _hasDataChanged = true;
                    goldButton.interactable = false;
                    gemsButton.interactable = false;
                }
            }
        }

        private void OnServerResponse()
        {
            // Detaching first means each send's handler runs exactly once.
            _command.onServerResponseEvent -= OnServerResponse;

            // Normally this hands control to the caller through onAction. With no onAction set, or
            // after a trade-already-gone error, it refreshes the item instead.
            if (onAction != null && !_isLastActionError)
            {
                Utils.Fire(onAction);
            }
            else
            {
                RefreshItem();
            }
        }

        private void RefreshItem()
        {
            // While a GetTradeItem request is still pending, further refresh requests are dropped.
            // tradeType is the lowercased mode name, e.g. "request".
            if (_refreshCommand.isInCall == false)
            {
                _refreshCommand.onServerResponseEvent += OnRefreshCommandServerResponse;
                _refreshCommand.Send(new object[] { "command", "GetTradeItem", "itemUid", tData.ItemUid, "itemQuality", tData.Quality, "tradeType", tradeMode.ToString().ToLower() });
            }
        }

        private void OnRefreshCommandServerResponse()
        {
            // The refreshed item arrives through GetTradeItemEvent in OnGetItem; this reply only
            // clears the error flag.
            _refreshCommand.onServerResponseEvent -= OnRefreshCommandServerResponse;
            _isLastActionError = false;
        }

        private void OnExit()
        {
            Utils.Fire(onExit, _hasDataChanged);
            // Cleared so that OnDestroy does not report the exit a second time.
            onExit = null;
            WindowManager.instance.RemovePopupWindow(null);
        }

        private void OnGetItem(object sender, NetworkEventDispatcher.EventArgs args)
        {
            // Updates the existing tData in place, passes the raw item to listeners, then redraws.
            var item = (args.evt as GetTradeItemEvent).item;
            tData.UpdateFrom(item);
            Utils.Fire(onTradeItemDataChange, item);
            UpdateUI();
        }
    }
}
