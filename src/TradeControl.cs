/*
 * Runs the trade house screen with three tabs: Offer, Request and MyStuff. Start clones the item
 * list, filters, trading slots and trade detail controls into mainContent and contextContent. It
 * also wires the tab buttons, filter refreshes and slot selection to those controls, and the mode
 * setter then swaps which pair is visible. A marker on the MyStuff tab shows while any trade has
 * incoming entries; it is re-evaluated on each trade change and hidden when that tab opens.
 */
using System;
using System.Linq;

using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
    public class TradeControl : Control
    {
        public enum Mode { Offer, Request, MyStuff }

        /// <summary>
        /// Starts as Offer, the enum's first value, so selecting Offer before any other tab does
        /// nothing. Start's initial visibility and toggled button match Offer for that reason.
        /// </summary>
        private Mode _mode;

        public TradeItemsControl tradeItemsPrefab;
        public InventoryFiltersControl tradeFiltersPrefab;
        public TradeDetailControl tradeDetailPrefab;
        public TradingSlotsControl tradeSlotsPrefab;
        public RectTransform mainContent;
        public RectTransform contextContent;
        public ButtonToggleController offerButton;
        public ButtonToggleController requestButton;
        public ButtonToggleController myStuffButton;
        public Image myStuffNotification;
        public TMPro.TextMeshProUGUI titleText;
        public Button exitButton;

        public Mode mode
        {
            get
            {
                return _mode;
            }

            set
            {
                // Choosing the tab that is already active does nothing, so it does not reload the
                // item list.
                if (_mode != value)
                {
                    _mode = value;
                    switch (_mode)
                    {
                        case Mode.Request:
                        case Mode.Offer:
                            tradeItems.gameObject.SetActive(true);
                            tradeFilters.gameObject.SetActive(true);
                            tradeSlots.gameObject.SetActive(false);
                            tradeDetail.gameObject.SetActive(false);
                            // Offer and Request share one item list, and it is reloaded whenever
                            // either tab is entered.
                            tradeItems.RefreshItems();

                            break;

                        case Mode.MyStuff:
                            tradeItems.gameObject.SetActive(false);
                            tradeFilters.gameObject.SetActive(false);
                            tradeSlots.gameObject.SetActive(true);
                            tradeDetail.gameObject.SetActive(true);
                            break;
                    }
                }
            }
        }
        public TradeItemsControl tradeItems { get; set; }
        public InventoryFiltersControl tradeFilters { get; set; }
        private TradeDetailControl tradeDetail { get; set; }
        private TradingSlotsControl tradeSlots { get; set; }

        protected override void Start()
        {
            base.Start();

            tradeItems = Control.Clone<TradeItemsControl>(tradeItemsPrefab, false);
            tradeItems.SetParent(mainContent);
            tradeItems.tradeControl = this;
            tradeFilters = Control.Clone<InventoryFiltersControl>(tradeFiltersPrefab, false);
            tradeFilters.SetParent(contextContent);
            tradeFilters.mode = InventoryControl.Mode.Trade;
            tradeFilters.RefreshCallback += OnRefreshCallback;
            // Slots and detail start hidden, matching the initial Offer mode.
            tradeSlots = Control.Clone<TradingSlotsControl>(tradeSlotsPrefab, false);
            tradeSlots.SetParent(contextContent);
            tradeSlots.gameObject.SetActive(false);
            tradeSlots.onTradeSelected += OnTradeSelected;
            tradeDetail = Control.Clone<TradeDetailControl>(tradeDetailPrefab, false);
            tradeDetail.SetParent(mainContent);
            tradeDetail.gameObject.SetActive(false);
            // Shows a free trade if there is one, otherwise the first trade; this needs Trades to
            // hold at least one entry.
            Trade trade = Game.instance.user.FindFreeTrade();
            tradeDetail.trade = (trade != null ? trade : Game.instance.user.Trades[0]);

            offerButton.onClick.AddListener(OnOffer);
            requestButton.onClick.AddListener(OnRequest);
            myStuffButton.onClick.AddListener(OnMyStuff);
            exitButton.onClick.AddListener(OnCloseClick);

            // Detached again in OnDestroy.
            Game.instance.user.Trades.onChildChange += OnTradeChange;

            offerButton.text = Game.instance.text.GetText("trade_offer_title");
            requestButton.text = Game.instance.text.GetText("trade_request_title");
            myStuffButton.text = Game.instance.text.GetText("trade_mystuff_title");
            titleText.text = Game.instance.text.GetText("trade_house");

            offerButton.isToggled = true;
            // The marker shows when at least one trade has a positive Incoming.
            myStuffNotification.gameObject.SetActive(Game.instance.user.Trades.Count(x => x.Incoming > 0) > 0);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            offerButton.onClick.RemoveListener(OnOffer);
            requestButton.onClick.RemoveListener(OnRequest);
            myStuffButton.onClick.RemoveListener(OnMyStuff);
            exitButton.onClick.RemoveListener(OnCloseClick);

            tradeSlots.onTradeSelected -= OnTradeSelected;
            tradeFilters.RefreshCallback -= OnRefreshCallback;

            Game.instance.user.Trades.onChildChange -= OnTradeChange;
        }

        private void OnTradeChange(object sender, CallbackArg e)
        {
            myStuffNotification.gameObject.SetActive(Game.instance.user.Trades.Count(x => x.Incoming > 0) > 0);
        }

        private void OnTradeSelected(Trade trade)
        {
            tradeDetail.trade = trade;
        }

        private void OnRefreshCallback()
        {
            // Any filter change reloads the item list.
            tradeItems.RefreshItems();
        }

        private void OnCloseClick()
        {
            WindowManager.instance.RemoveCurrentFullScreenWindow();
        }

        private void OnRequest()
        {
            mode = Mode.Request;
        }

        private void OnOffer()
        {
            mode = Mode.Offer;
        }

        private void OnMyStuff()
        {
            mode = Mode.MyStuff;
            // Hidden on opening the tab; the next trade change re-evaluates it and can show it
            // again.
            myStuffNotification.gameObject.SetActive(false);
        }
    }
}
