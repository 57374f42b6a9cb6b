/*
 * Drives the panel for one trade slot. For an empty slot it lets the player build an offer from an
 * inventory stack or a request for a catalog item; for an existing trade it shows the stored
 * values read-only with a cancel option. Assigning trade resets the mode and any selection.
 * Picking an item cascades through the quantity, quality and price setters, which clamp each
 * value, update its label and refresh the dependent labels. Market data comes back from a
 * GetTradeItem lookup and is redrawn when it is stored in tradeItemData. Start wires the buttons
 * and toggles and OnDestroy removes the same set; create and cancel go to the server through
 * _command.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;


namespace Bellanor
{
    /// <summary>
    /// Unity UI control for one trade slot. Most logic sits in property setters, so assigning a
    /// property is how state changes, and each assignment cascades into label and data refreshes.
    /// Writing a backing field directly, as several handlers do, skips that cascade.
    /// </summary>
    public class TradeDetailControl : Control
    {
        /// <summary>
        /// The largest quantity a request may ask for (the quantity setter caps it).
        /// </summary>
        private const int MAX_REQUEST = 25;

        /// <summary>
        /// Latest market summary for the current subject from a GetTradeItem reply; its Count and
        /// its Gold or Gems best price feed the onTrade and best labels.
        /// </summary>
        private TradeItemData _tradeItemData;

        /// <summary>
        /// Catalog item chosen for a request; null until a request item is picked or after the
        /// trade or mode resets.
        /// </summary>
        private ItemData _itemData;

        /// <summary>
        /// Inventory stack chosen for an offer; its Quality fixes the offer's quality and its
        /// Quantity caps the offer quantity.
        /// </summary>
        private InventoryItemProxy _inventoryItemProxy;

        /// <summary>
        /// Carries TradeCreateOffer, TradeCreateRequest and TradeCancel; market lookups go through
        /// Game.instance.ServerSend instead.
        /// </summary>
        private ServerCommand _command = new ServerCommand();

        /// <summary>
        /// Kept in 0..5 by the quality setter, which also uses it as an index into qualitiesColor.
        /// </summary>
        private long _quality;

        private long _quantity;

        /// <summary>
        /// Gold price remembered by the price setter so that a price that fell to exactly 1 can
        /// jump back to it; 0 means nothing is remembered, and a new item or quality clears it.
        /// </summary>
        private long _lastGoldStep;

        /// <summary>
        /// Price per unit in the selected currency; in Request mode its cap is the player's balance
        /// divided by quantity.
        /// </summary>
        private long _price;

        /// <summary>
        /// None shows the creation panel; Offer and Request decide which selection is used and
        /// which clamps apply.
        /// </summary>
        private Mode _mode;

        private Trade _trade;

        public RectTransform creationPanel;

        public TextMeshProUGUI creationTitle;

        public ButtonController creationOfferButton;

        public ButtonController creationRequestButton;

        public RectTransform detailPanel;

        public TextMeshProUGUI title1;

        public TextMeshProUGUI title2;

        /// <summary>
        /// Indexed with qualities 0..5 for the quality label and with qualities above 0 for the
        /// item title, so it needs six entries.
        /// </summary>
        public Material[] qualitiesColor;

        /// <summary>
        /// Title material used when the quality is 0.
        /// </summary>
        public Material titleNormal;

        public RectTransform itemContent;

        public ItemControl itemPrefab;

        /// <summary>
        /// Created lazily by UpdateUI on its first call with a trade; the quality setter writes to
        /// it in Request mode, so a trade must be assigned before a request item is picked.
        /// </summary>
        private ItemControl itemControl;

        public ButtonController infoButton;

        public TextMeshProUGUI qualityTitle;

        public TextMeshProUGUI qualityText;

        public ButtonLongPressController qualityPlus;

        public ButtonLongPressController qualityMinus;

        public TextMeshProUGUI amountTitle;

        public TextMeshProUGUI amount;

        public ButtonLongPressController amountPlus;

        public ButtonLongPressController amountMinus;

        /// <summary>
        /// Price typed freely by the player; OnEndEdit applies it and then empties the field.
        /// </summary>
        public InputField amountInput;

        public Text amountText;

        public TextMeshProUGUI quantityTitle;

        public TextMeshProUGUI quantityText;

        public ButtonLongPressController quantityPlus;

        public ButtonLongPressController quantityMinus;

        public TextMeshProUGUI currencyTitle;

        public ButtonToggleController currencyGems;

        public ButtonToggleController currencyGold;

        public TextMeshProUGUI amountOtherTitle;

        public TextMeshProUGUI amountOther;

        public Image amountOtherGems;

        public Image amountOtherGold;

        public TextMeshProUGUI inStockTitle;

        public TextMeshProUGUI inStock;

        public TextMeshProUGUI bestTitle;

        public TextMeshProUGUI best;

        public Image bestGems;

        public Image bestGold;

        public TextMeshProUGUI onTradeTitle;

        public TextMeshProUGUI onTrade;

        public ButtonController createButton;

        public ButtonController cancelButton;

        /// <summary>
        /// Keeps the server event handler added at most once and removed only if it was added.
        /// </summary>
        private bool _isGetTradeItemRegistered;

        /// <summary>
        /// The itemData, inventory stack or trade.Data last sent in a GetTradeItem lookup; held as
        /// object so comparisons with it are by reference.
        /// </summary>
        private object _lastGetTradeItemObject;

        /// <summary>
        /// Quality of the last catalog item looked up; -1 matches no real quality, so the first
        /// lookup is never skipped because of quality.
        /// </summary>
        private long _lastGetTradeItemQuality = -1L;

        private TradeItemData tradeItemData
        {
            // Each new summary redraws the market labels through UpdateInTrade, and the reply
            // handler relies on this.
            set
            {
                _tradeItemData = value;
                UpdateInTrade();
            }
            get
            {
                return _tradeItemData;
            }
        }

        private ItemData itemData
        {
            // A new non-null item resets the form in a fixed order: the step memory, quantity 1,
            // quality 0, then gold as currency, whose handler sets the catalog price for that
            // quality. Assigning null only triggers the market refresh.
            set
            {
                _itemData = value;
                if (_itemData != null)
                {
                    _lastGoldStep = 0L;
                    quantity = 1L;
                    quality = 0L;
                    currencyGems.isToggled = false;
                    currencyGold.isToggled = true;
                    OnCurrencyGold();
                }
                UpdateInTrade();
            }
            get
            {
                ItemData result;
                if (_itemData != null)
                {
                    result = _itemData;
                }
                else
                {
                    result = null;
                }
                return result;
            }
        }

        private InventoryItemProxy inventoryItemProxy
        {
            // Same reset as for itemData, except that quality comes from the stack. OnCurrencyGold
            // then prices the stack at its DefaultPrice when no catalog item is set.
            set
            {
                _inventoryItemProxy = value;
                if (_inventoryItemProxy != null)
                {
                    _lastGoldStep = 0L;
                    quantity = 1L;
                    quality = _inventoryItemProxy.Quality;
                    currencyGems.isToggled = false;
                    currencyGold.isToggled = true;
                    OnCurrencyGold();
                }
                UpdateInTrade();
            }
            get
            {
                return _inventoryItemProxy;
            }
        }

        private long quality
        {
            // Clamps to 0..5 before anything else, e.g. 7 becomes 5 and -1 becomes 0, so the plus
            // and minus ticks can step past the ends freely.
            set
            {
                _quality = value;
                _quality = Math.Max(0L, Math.Min(5L, _quality));
                qualityText.fontSharedMaterial = qualitiesColor[Convert.ToInt32(_quality)];
                qualityText.text = Game.instance.text.GetText("item_quality_" + _quality);
                // Only a slot being composed adjusts buttons and price; an existing trade shows
                // both buttons, and UpdateUI makes them non-interactable.
                if (trade.Creation == 0L)
                {
                    if (mode == Mode.Request)
                    {
                        qualityPlus.gameObject.SetActive(_quality < 5L);
                        qualityMinus.gameObject.SetActive(_quality > 0L);
                        // Items of type "si" or "ch" are requested only at quality 0: a higher
                        // value re-enters this setter with 0, and both buttons stay hidden.
                        if (itemData.type == "si" || itemData.type == "ch")
                        {
                            if (_quality > 0L)
                            {
                                quality = 0L;
                            }
                            qualityPlus.gameObject.SetActive(false);
                            qualityMinus.gameObject.SetActive(false);
                        }
                        itemControl.quality = Convert.ToInt32(_quality);
                    }
                    else if (mode == Mode.Offer)
                    {
                        qualityPlus.gameObject.SetActive(false);
                        qualityMinus.gameObject.SetActive(false);
                        // An offer's quality is fixed by the chosen stack, so any other value is
                        // replaced by re-entering the setter with the stack's quality.
                        if (_quality != inventoryItemProxy.Quality)
                        {
                            quality = inventoryItemProxy.Quality;
                        }
                    }
                    // A new quality gets a new catalog price. Clearing _lastGoldStep first keeps
                    // the price setter from restoring a step saved for the old quality.
                    if (itemData != null)
                    {
                        _lastGoldStep = 0L;
                        price = InventoryItem.FindItemPriceByQuality(itemData, quality);
                    }
                }
                else
                {
                    qualityPlus.gameObject.SetActive(true);
                    qualityMinus.gameObject.SetActive(true);
                }
                // Titles, market data and stock all depend on quality, so each is refreshed after
                // every assignment.
                UpdateTitles();
                UpdateInTrade();
                UpdateInStock();
            }
            get
            {
                return _quality;
            }
        }

        private long quantity
        {
            // Offer quantities stay within 1..min(stack Quantity, tradeMaxQuantity) and request
            // quantities within 1..MAX_REQUEST. E.g. a stack of 8 with a larger tradeMaxQuantity
            // caps at 8, and the plus button is hidden there.
            set
            {
                _quantity = value;
                if (trade.Creation == 0L)
                {
                    if (mode == Mode.Offer)
                    {
                        _quantity = Math.Max(1L, Math.Min(Math.Min(inventoryItemProxy.Quantity, (long)Game.instance.data.Constants.tradeMaxQuantity), _quantity));
                        quantityPlus.gameObject.SetActive(_quantity < Math.Min(inventoryItemProxy.Quantity, (long)Game.instance.data.Constants.tradeMaxQuantity));
                        quantityMinus.gameObject.SetActive(_quantity > 1L);
                    }
                    else if (mode == Mode.Request)
                    {
                        _quantity = Math.Max(1L, Math.Min(MAX_REQUEST, _quantity));
                        quantityPlus.gameObject.SetActive(_quantity < MAX_REQUEST);
                        quantityMinus.gameObject.SetActive(_quantity > 1L);
                    }
                    // Re-assigns the current price so the price setter clamps it again. In Request
                    // mode the cap is the balance divided by quantity, so raising the quantity can
                    // lower the price: 1000 gold over 4 units allows about 250 each.
                    price = price;
                }
                else
                {
                    quantityPlus.gameObject.SetActive(true);
                    quantityMinus.gameObject.SetActive(true);
                }
                quantityText.text = Utils.FormatNumber(_quantity);
            }
            get
            {
                return _quantity;
            }
        }

        private long price
        {
            set
            {
                // While gold is selected, a change away from any price other than 1 saves the old
                // price in _lastGoldStep.
                if (currencyGold.isToggled && value != _price && _price != 1L)
                {
                    _lastGoldStep = _price;
                }
                // Marks a rise from exactly 1 while a step is saved. E.g. with 300 saved and a
                // price of 1, pressing plus asks for 11, and the price returns to 300 instead.
                bool flag = _price == 1L && value > _price && _lastGoldStep > 0L;
                _price = value;
                // Clamps apply only while composing; an existing trade's stored price is shown as
                // it is.
                if (trade.Creation == 0L)
                {
                    if (flag && currencyGold.isToggled)
                    {
                        _price = _lastGoldStep;
                    }
                    if (currencyGems.isToggled)
                    {
                        _price = Math.Max(Game.instance.data.Constants.tradeMinGems, Math.Min(Game.instance.data.Constants.tradeMaxGems, _price));
                    }
                    else
                    {
                        // Gold stays within 2..tradeMaxGold, so an empty or zero entry becomes 2.
                        _price = Math.Max(2L, Math.Min(Game.instance.data.Constants.tradeMaxGold, _price));
                    }
                    // A request cannot promise more than the player holds. The price is capped at
                    // the balance divided by quantity, rounded with Utils.RealRound and floored,
                    // but it never drops below 1, even with an empty balance.
                    if (mode == Mode.Request)
                    {
                        // Guards against dividing by zero if a price is set before any quantity.
                        float num = quantity > 0L ? ((float)quantity) : 1f;
                        if (currencyGold.isToggled)
                        {
                            _price = Math.Max(1L, Math.Min(Mathf.FloorToInt(Utils.RealRound((long)Game.instance.user.Gold / num)), _price));
                        }
                        else
                        {
                            _price = Math.Max(1L, Math.Min(Mathf.FloorToInt(Utils.RealRound((long)Game.instance.user.Gems / num)), _price));
                        }
                    }
                }
                // Runs for both new and existing trades. In Request mode price reads back _price,
                // so the expression equals _price times the tax factor: with a factor of 1.1 and a
                // price of 100 it shows 110.
                if (mode == Mode.Request)
                {
                    if (currencyGold.isToggled)
                    {
                        amountOther.text = Utils.FormatNumber(Math.Floor((double)((float)price - (float)_price * -(Game.instance.data.Constants.tradeTaxGold - 1f))));
                    }
                    else
                    {
                        amountOther.text = Utils.FormatNumber(Math.Floor((double)((float)price - (float)_price * -(Game.instance.data.Constants.tradeTaxGems - 1f))));
                    }
                }
                else if (currencyGold.isToggled)
                {
                    amountOther.text = Utils.FormatNumber(Math.Floor((double)((float)_price * Game.instance.data.Constants.tradeTaxGold)));
                }
                else
                {
                    amountOther.text = Utils.FormatNumber(Math.Floor((double)((float)_price * Game.instance.data.Constants.tradeTaxGems)));
                }
                amount.text = Utils.FormatNumber(_price);
            }
            get
            {
                return _price;
            }
        }

        private Mode mode
        {
            set
            {
                // Only a real change clears both selections and redraws. The creation handlers
                // write _mode directly and then assign the item, which skips this reset.
                if (_mode != value)
                {
                    _itemData = null;
                    _inventoryItemProxy = null;
                    _mode = value;
                    UpdateUI();
                }
            }
            get
            {
                return _mode;
            }
        }

        public Trade trade
        {
            // Moves the change subscription from the old trade to the new one, then drops any
            // selection. An empty slot returns to Mode.None; an existing one takes its mode from
            // Data.Type, where anything other than "request" counts as an offer. Re-assigning the
            // same trade therefore rebuilds the mode from current data.
            set
            {
                if (_trade != null)
                {
                    _trade.callbackContext.onChanges -= OnTradeChanges;
                }
                _mode = Mode.None;
                _itemData = null;
                _inventoryItemProxy = null;
                _trade = value;
                if (_trade != null)
                {
                    _trade.callbackContext.onChanges += OnTradeChanges;
                    if (_trade.Creation > 0L)
                    {
                        _mode = ((_trade.Data.Type == "request") ? Mode.Request : Mode.Offer);
                    }
                }
                UpdateUI();
            }
            get
            {
                return _trade;
            }
        }

        /// <summary>
        /// Wires every button, toggle, long-press tick and the price input, and fills the fixed
        /// labels; OnDestroy removes the same set.
        /// </summary>
        protected override void Start()
        {
            base.Start();
            infoButton.onClick.AddListener(OnInfo);
            creationTitle.text = Game.instance.text.GetText("trade_creation_title");
            creationOfferButton.onClick.AddListener(OnCreationOffer);
            creationRequestButton.onClick.AddListener(OnCreationRequest);
            createButton.onClick.AddListener(OnCreate);
            cancelButton.onClick.AddListener(OnCancel);
            currencyGems.onToggled += OnCurrencyGems;
            currencyGold.onToggled += OnCurrencyGold;
            quantityMinus.onTick += OnQuantityMinus;
            quantityPlus.onTick += OnQuantityPlus;
            qualityMinus.onTick += OnQualityMinus;
            qualityPlus.onTick += OnQualityPlus;
            amountMinus.onTick += OnAmountMinus;
            amountPlus.onTick += OnAmountPlus;
            amountInput.onEndEdit.AddListener(OnEndEdit);
            qualityTitle.text = Game.instance.text.GetText("trade_quality_title");
            quantityTitle.text = Game.instance.text.GetText("trade_quantity_title");
            currencyTitle.text = Game.instance.text.GetText("currency");
            inStockTitle.text = Game.instance.text.GetText("trade_in_stock_title");
            onTradeTitle.text = Game.instance.text.GetText("trade_on_trade_title");
            createButton.text = Game.instance.text.GetText("create");
            cancelButton.text = Game.instance.text.GetText("trade_cancel_title");
            creationOfferButton.text = Game.instance.text.GetText("offer");
            creationRequestButton.text = Game.instance.text.GetText("request");
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            infoButton.onClick.RemoveListener(OnInfo);
            creationOfferButton.onClick.RemoveListener(OnCreationOffer);
            creationRequestButton.onClick.RemoveListener(OnCreationRequest);
            createButton.onClick.RemoveListener(OnCreate);
            cancelButton.onClick.RemoveListener(OnCancel);
            currencyGems.onToggled -= OnCurrencyGems;
            currencyGold.onToggled -= OnCurrencyGold;
            quantityMinus.onTick -= OnQuantityMinus;
            quantityPlus.onTick -= OnQuantityPlus;
            qualityMinus.onTick -= OnQualityMinus;
            qualityPlus.onTick -= OnQualityPlus;
            amountMinus.onTick -= OnAmountMinus;
            amountPlus.onTick -= OnAmountPlus;
            amountInput.onEndEdit.RemoveListener(OnEndEdit);
            UnregisterGetTradeItem();
            // Clearing the trade through its setter detaches OnTradeChanges from the trade's
            // callback context.
            trade = null;
        }

        /// <summary>
        /// Stops listening for market replies while hidden; the next lookup sent by UpdateInTrade
        /// registers the handler again.
        /// </summary>
        protected override void OnDisable()
        {
            base.OnDisable();
            UnregisterGetTradeItem();
        }

        private void RegisterGetTradeItem()
        {
            if (!_isGetTradeItemRegistered)
            {
                _isGetTradeItemRegistered = true;
                Game.instance.serverEventDispatcher.AddListener<GetTradeItemEvent>(OnGetTradeItem);
            }
        }

        private void UnregisterGetTradeItem()
        {
            if (_isGetTradeItemRegistered)
            {
                _isGetTradeItemRegistered = false;
                Game.instance.serverEventDispatcher.RemoveListener<GetTradeItemEvent>(OnGetTradeItem);
            }
        }

        /// <summary>
        /// Step size for the gold plus and minus buttons, growing with the current price: 750 moves
        /// by 100, 5000 by 500 and 2,000,000 by 25,000. The band is taken from the price before the
        /// step, so minus from 1000 removes 500 and lands on 500.
        /// </summary>
        private long NiceGoldAmount(float amount)
        {
            long result;
            if (amount < 100f)
            {
                result = 10L;
            }
            else if (amount < 1000f)
            {
                result = 100L;
            }
            else if (amount < 10000f)
            {
                result = 500L;
            }
            else if (amount < 100000f)
            {
                result = 1000L;
            }
            else if (amount < 250000f)
            {
                result = 2500L;
            }
            else if (amount < 500000f)
            {
                result = 5000L;
            }
            else if (amount < 1000000f)
            {
                result = 10000L;
            }
            else if (amount < 5000000f)
            {
                result = 25000L;
            }
            else if (amount < 10000000f)
            {
                result = 50000L;
            }
            else if (amount < 50000000f)
            {
                result = 100000L;
            }
            else
            {
                result = 250000L;
            }
            return result;
        }

        /// <summary>
        /// Gem prices move in small steps: a price of 100 moves by 1, and only prices of 500,000 or
        /// more move by 3.
        /// </summary>
        private long NiceGemsAmount(float amount)
        {
            long result;
            if (amount < 50000f)
            {
                result = 1L;
            }
            else if (amount < 500000f)
            {
                result = 2L;
            }
            else
            {
                result = 3L;
            }
            return result;
        }

        /// <summary>
        /// Chooses headers from the slot state and names the item. An empty slot shows either the
        /// cooldown text with the offer and request buttons hidden, or the creation text with them
        /// shown, and names the chosen item. An existing trade names its stored item. A quality
        /// above 0 colours the name from qualitiesColor; quality 0 uses titleNormal.
        /// </summary>
        private void UpdateTitles()
        {
            if (trade != null)
            {
                if (trade.Creation == 0L)
                {
                    // Checked only when UpdateTitles runs, so the buttons come back on the first
                    // refresh after the cooldown has passed.
                    if (trade.CooldownLocalCompleteAt > DateTime.Now)
                    {
                        creationTitle.text = Game.instance.text.GetText("trade_slot_cooldown_title");
                        creationOfferButton.gameObject.SetActive(false);
                        creationRequestButton.gameObject.SetActive(false);
                    }
                    else
                    {
                        creationTitle.text = Game.instance.text.GetText("trade_creation_title");
                        creationOfferButton.gameObject.SetActive(true);
                        creationRequestButton.gameObject.SetActive(true);
                    }
                    string text = string.Empty;
                    long num = 0L;
                    // A catalog item is named with the form's quality; an inventory stack is named
                    // with its own quality.
                    if (itemData != null)
                    {
                        text = itemData.uid;
                        num = quality;
                    }
                    else if (inventoryItemProxy != null)
                    {
                        text = inventoryItemProxy.Uid;
                        num = inventoryItemProxy.Quality;
                    }
                    if (!string.IsNullOrEmpty(text))
                    {
                        title1.text = ((mode == Mode.Request) ? Game.instance.text.GetText("trade_request_for") : Game.instance.text.GetText("trade_offer_for"));
                        title2.fontSharedMaterial = ((num > 0L) ? qualitiesColor[Convert.ToInt32(num)] : titleNormal);
                        title2.text = InventoryItem.GetItemName(Game.instance.data.FindItem(text), num);
                    }
                    else
                    {
                        title1.text = string.Empty;
                        title2.text = string.Empty;
                    }
                }
                else
                {
                    title1.text = ((trade.Data.Type == "request") ? Game.instance.text.GetText("trade_request_for") : Game.instance.text.GetText("trade_offer_for"));
                    title2.fontSharedMaterial = ((trade.Data.Quality > 0L) ? qualitiesColor[Convert.ToInt32(trade.Data.Quality)] : titleNormal);
                    title2.text = InventoryItem.GetItemName(Game.instance.data.FindItem(trade.Data.Uid), trade.Data.Quality);
                }
                // Amount labels depend only on mode, which for an existing trade comes from its
                // type.
                if (mode == Mode.Offer)
                {
                    amountTitle.text = Game.instance.text.GetText("trade_offer_title");
                    amountOtherTitle.text = Game.instance.text.GetText("trade_you_get");
                    bestTitle.text = Game.instance.text.GetText("trade_offer_best_title");
                }
                else if (mode == Mode.Request)
                {
                    amountTitle.text = Game.instance.text.GetText("trade_you_pay");
                    amountOtherTitle.text = Game.instance.text.GetText("trade_request_other_title");
                    bestTitle.text = Game.instance.text.GetText("trade_request_best_title");
                }
                else
                {
                    amountTitle.text = string.Empty;
                    amountOtherTitle.text = string.Empty;
                    bestTitle.text = string.Empty;
                }
            }
        }

        /// <summary>
        /// Opens the inventory in offer context. On selection it sets _mode before assigning the
        /// stack, because the quantity and quality setters branch on mode; it then redraws and
        /// closes the view.
        /// </summary>
        private void OnCreationOffer()
        {
            Game.instance.soundManager.PlaySound(eSoundId.eSFX_CardListOpen);
            ViewInventory viewInventory = Game.instance.views.ViewCreate<ViewInventory>();
            viewInventory.contextObject = "offer";
            viewInventory.onInventoryItemProxySelected += delegate (InventoryItemProxy iip)
            {
                _mode = Mode.Offer;
                inventoryItemProxy = iip;
                UpdateUI();
                viewInventory.ViewClose();
            };
            viewInventory.ViewShow();
        }

        /// <summary>
        /// Request counterpart: the picked catalog item goes through the itemData setter, which
        /// resets quantity, quality and price for it before the redraw.
        /// </summary>
        private void OnCreationRequest()
        {
            Game.instance.soundManager.PlaySound(eSoundId.eSFX_CardListOpen);
            ViewInventory viewInventory = Game.instance.views.ViewCreate<ViewInventory>();
            viewInventory.contextObject = "request";
            viewInventory.onItemDataSelected += delegate (ItemData iData)
            {
                _mode = Mode.Request;
                itemData = iData;
                UpdateUI();
                viewInventory.ViewClose();
            };
            viewInventory.ViewShow();
        }

        /// <summary>
        /// Only an empty slot can be created. The price goes into whichever of gold or gems is
        /// selected and the other is sent as 0; an offer sends the stack's own quality.
        /// </summary>
        private void OnCreate()
        {
            if (trade != null && trade.Creation == 0L)
            {
                if (mode == Mode.Offer)
                {
                    _command.Send("command", "TradeCreateOffer", "trade", trade.Index, "itemQuantity", quantity, "itemUid", inventoryItemProxy.Uid, "itemQuality", inventoryItemProxy.Quality, "gold", currencyGold.isToggled ? price : 0L, "gems", currencyGems.isToggled ? price : 0L);
                }
                else if (mode == Mode.Request)
                {
                    _command.Send("command", "TradeCreateRequest", "trade", trade.Index, "itemQuantity", quantity, "itemUid", itemData.uid, "itemQuality", quality, "gold", currencyGold.isToggled ? price : 0L, "gems", currencyGems.isToggled ? price : 0L);
                }
                // Clears the cached summary without the setter, so no redraw or lookup starts
                // here.
                _tradeItemData = null;
            }
        }

        /// <summary>
        /// Only an existing trade can be cancelled, and only after a confirmation popup.
        /// </summary>
        private void OnCancel()
        {
            if (trade != null && trade.Creation > 0L)
            {
                string uid = trade.Data.Uid;
                InventoryItemProxy inventoryItemProxy = Game.instance.user.FindInventoryItemProxyByUid(uid, 0L);
                string text = string.Empty;
                // When cancelling an offer of an "si" item, warns if the returned quantity would
                // push the stock past StorageCapacity, e.g. 90 held plus 20 on trade against a
                // capacity of 100. The held stack is looked up at quality 0.
                if (inventoryItemProxy != null && mode == Mode.Offer && inventoryItemProxy.ItemData.type == "si" && inventoryItemProxy.Quantity + trade.Data.Quantity > Game.instance.user.StorageCapacity)
                {
                    text = string.Format("{0} {1}", Game.instance.text.GetText("trade_cancel_si_overload"), Game.instance.text.GetText("trade_cancel"));
                }
                else
                {
                    text = Game.instance.text.GetText("trade_cancel");
                }
                if (trade.willBeInCooldown)
                {
                    text += "\n" + Game.instance.text.GetText("trade_will_be_in_cooldown");
                }
                PopupUtils.ConfirmPopupShow(Game.instance.text.GetText("trade_cancel_title"), text, Game.instance.text.GetText("yes"), string.Empty, delegate
                {
                    _inventoryItemProxy = null;
                    _itemData = null;
                    _command.Send("command", "TradeCancel", "trade", trade.Index);
                });
            }
        }

        /// <summary>
        /// Switches the icons to gems and resets the price to 1, which the price setter raises to
        /// tradeMinGems while composing.
        /// </summary>
        private void OnCurrencyGems()
        {
            bestGold.gameObject.SetActive(false);
            bestGems.gameObject.SetActive(true);
            amountOtherGold.gameObject.SetActive(false);
            amountOtherGems.gameObject.SetActive(true);
            price = 1L;
        }

        /// <summary>
        /// Switches the icons to gold and restores the default gold price: the catalog price for
        /// the current quality when a catalog item is set, otherwise the stack's DefaultPrice. With
        /// neither set, the price is left unchanged.
        /// </summary>
        private void OnCurrencyGold()
        {
            bestGold.gameObject.SetActive(true);
            bestGems.gameObject.SetActive(false);
            amountOtherGold.gameObject.SetActive(true);
            amountOtherGems.gameObject.SetActive(false);
            if (itemData != null)
            {
                price = InventoryItem.FindItemPriceByQuality(itemData, quality);
            }
            else if (inventoryItemProxy != null)
            {
                price = inventoryItemProxy.DefaultPrice;
            }
        }

        /// <summary>
        /// Long-press ticks step by one; the setters clamp the result and hide the buttons at the
        /// limits.
        /// </summary>
        private void OnQuantityMinus()
        {
            quantity--;
        }

        private void OnQuantityPlus()
        {
            quantity++;
        }

        private void OnQualityMinus()
        {
            quality--;
        }

        private void OnQualityPlus()
        {
            quality++;
        }

        /// <summary>
        /// Steps by the band of the current price, so the step size changes as the price crosses a
        /// band edge; the price setter then clamps the result.
        /// </summary>
        private void OnAmountMinus()
        {
            if (currencyGems.isToggled)
            {
                price -= NiceGemsAmount(price);
            }
            else
            {
                price -= NiceGoldAmount(price);
            }
        }

        private void OnAmountPlus()
        {
            if (currencyGems.isToggled)
            {
                price += NiceGemsAmount(price);
            }
            else
            {
                price += NiceGoldAmount(price);
            }
        }

        /// <summary>
        /// An empty entry counts as 0, and the price setter clamps it up. The remembered gold step
        /// is then set to the band step of the result, so typing 2500 stores 500. The field is
        /// emptied for the next entry.
        /// </summary>
        private void OnEndEdit(string arg0)
        {
            price = (string.IsNullOrEmpty(arg0) ? 0L : Convert.ToInt64(arg0));
            _lastGoldStep = NiceGoldAmount(price);
            amountInput.text = string.Empty;
        }

        /// <summary>
        /// Rebuilds the panel from trade and mode. Without a trade nothing happens; otherwise both
        /// panels and the info button are hidden first and the right ones shown again.
        /// </summary>
        private void UpdateUI()
        {
            if (trade == null)
            {
                return;
            }
            if (itemControl == null)
            {
                itemControl = Control.Clone(itemPrefab);
                itemControl.SetParent(itemContent);
                itemControl.fxSize = ItemControl.FxSize.Big;
            }
            creationPanel.gameObject.SetActive(false);
            detailPanel.gameObject.SetActive(false);
            infoButton.gameObject.SetActive(false);
            // Empty slot: every input is editable. Mode None shows the creation panel; any other
            // mode shows the detail panel with the chosen item.
            if (trade.Creation == 0L)
            {
                createButton.gameObject.SetActive(true);
                cancelButton.gameObject.SetActive(false);
                currencyGems.interactable = true;
                currencyGold.interactable = true;
                quantityMinus.interactable = true;
                quantityPlus.interactable = true;
                qualityMinus.interactable = true;
                qualityPlus.interactable = true;
                amountMinus.interactable = true;
                amountPlus.interactable = true;
                amountInput.interactable = true;
                if (mode == Mode.None)
                {
                    creationPanel.gameObject.SetActive(true);
                }
                else
                {
                    detailPanel.gameObject.SetActive(true);
                    if (mode == Mode.Offer)
                    {
                        itemControl.data = inventoryItemProxy;
                        // Info is offered only for items whose type is neither "ch" nor "si".
                        infoButton.gameObject.SetActive(inventoryItemProxy.ItemData != null && inventoryItemProxy.ItemData.type != "ch" && inventoryItemProxy.ItemData.type != "si");
                    }
                    else
                    {
                        itemControl.data = itemData;
                        infoButton.gameObject.SetActive(itemData != null && itemData.type != "ch" && itemData.type != "si");
                    }
                }
            }
            else
            {
                // Existing trade: all inputs are locked, and the stored values go through the
                // setters, which skip clamping because Creation is non-zero.
                detailPanel.gameObject.SetActive(true);
                createButton.gameObject.SetActive(false);
                cancelButton.gameObject.SetActive(true);
                currencyGems.interactable = false;
                currencyGold.interactable = false;
                quantityMinus.interactable = false;
                quantityPlus.interactable = false;
                qualityMinus.interactable = false;
                qualityPlus.interactable = false;
                amountMinus.interactable = false;
                amountPlus.interactable = false;
                amountInput.interactable = false;
                // The toggles are set before the price because the price setter reads them to pick
                // the currency and the tax factor.
                currencyGold.isToggled = (trade.Data.Gold > 0L);
                currencyGems.isToggled = (trade.Data.Gems > 0L);
                quantity = trade.Data.Quantity;
                quality = trade.Data.Quality;
                amountOtherGold.gameObject.SetActive(trade.Data.Gold > 0L);
                amountOtherGems.gameObject.SetActive(trade.Data.Gems > 0L);
                bestGold.gameObject.SetActive(trade.Data.Gold > 0L);
                bestGems.gameObject.SetActive(trade.Data.Gems > 0L);
                if (trade.Data.Gold > 0L)
                {
                    if (trade.Data.Type == "request")
                    {
                        // For a request, OriginalGold or OriginalGems is shown when set, otherwise
                        // the current amount.
                        price = ((trade.Data.OriginalGold > 0L) ? trade.Data.OriginalGold : trade.Data.Gold);
                    }
                    else
                    {
                        price = trade.Data.Gold;
                    }
                }
                else if (trade.Data.Type == "request")
                {
                    price = ((trade.Data.OriginalGems > 0L) ? trade.Data.OriginalGems : trade.Data.Gems);
                }
                else
                {
                    price = trade.Data.Gems;
                }
                itemControl.quality = 0;
                itemControl.data = trade.Data;
            }
            // Refreshed last, once mode, selection and quality are final.
            UpdateInStock();
            UpdateInTrade();
            UpdateTitles();
        }

        /// <summary>
        /// Shows how many the player holds: for a catalog item, the stack with that uid at the
        /// chosen quality; for an offer, the chosen stack; for an existing trade, the stack
        /// matching its uid and quality. A missing stack shows 0.
        /// </summary>
        private void UpdateInStock()
        {
            if (trade != null)
            {
                if (trade.Creation == 0L)
                {
                    if (itemData != null)
                    {
                        InventoryItemProxy inventoryItemProxy = Game.instance.user.FindInventoryItemProxyByUid(itemData.uid, quality);
                        if (inventoryItemProxy != null)
                        {
                            inStock.text = Utils.FormatNumber(inventoryItemProxy.Quantity);
                        }
                        else
                        {
                            inStock.text = "0";
                        }
                    }
                    else if (this.inventoryItemProxy != null)
                    {
                        inStock.text = Utils.FormatNumber(this.inventoryItemProxy.Quantity);
                    }
                    else
                    {
                        inStock.text = "0";
                    }
                }
                else
                {
                    InventoryItemProxy inventoryItemProxy2 = Game.instance.user.FindInventoryItemProxyByUid(trade.Data.Uid, trade.Data.Quality);
                    inStock.text = ((inventoryItemProxy2 != null) ? Utils.FormatNumber(inventoryItemProxy2.Quantity) : "0");
                }
            }
        }

        /// <summary>
        /// Either asks the server for the market summary of the current subject or shows the cached
        /// one. The subject is the catalog item with its quality, the offered stack, or trade.Data.
        /// The reply reaches OnGetTradeItem, whose assignment to tradeItemData calls this again
        /// with the same subject, so the second pass displays it.
        /// </summary>
        private void UpdateInTrade()
        {
            bool flag = false;
            if (trade != null)
            {
                if (trade.Creation == 0L)
                {
                    if (itemData != null)
                    {
                        // A lookup goes out when nothing has been asked yet, or when the item
                        // object or the quality differs from the last lookup, e.g. changing
                        // quality from 0 to 2 on the same item.
                        if (tradeItemData == null && _lastGetTradeItemObject == null || (_lastGetTradeItemObject != itemData || _lastGetTradeItemQuality != quality))
                        {
                            flag = true;
                            _lastGetTradeItemObject = itemData;
                            _lastGetTradeItemQuality = quality;
                            Game.instance.ServerSend("command", "GetTradeItem", "itemUid", itemData.uid, "itemQuality", quality, "tradeType", mode.ToString().ToLower());
                        }
                    }
                    else if (inventoryItemProxy != null && (tradeItemData == null && _lastGetTradeItemObject == null || _lastGetTradeItemObject != inventoryItemProxy))
                    {
                        flag = true;
                        _lastGetTradeItemObject = inventoryItemProxy;
                        Game.instance.ServerSend("command", "GetTradeItem", "itemUid", inventoryItemProxy.Uid, "itemQuality", inventoryItemProxy.Quality, "tradeType", mode.ToString().ToLower());
                    }
                }
                else if (tradeItemData == null && _lastGetTradeItemObject == null || _lastGetTradeItemObject != trade.Data)
                {
                    flag = true;
                    _lastGetTradeItemObject = trade.Data;
                    Game.instance.ServerSend("command", "GetTradeItem", "itemUid", trade.Data.Uid, "itemQuality", trade.Data.Quality, "tradeType", trade.Data.Type.ToLower());
                }
            }
            // While a lookup is pending, the labels keep their previous values.
            if (flag)
            {
                RegisterGetTradeItem();
            }
            else if (tradeItemData != null)
            {
                onTrade.text = Utils.FormatNumber(tradeItemData.Count);
                if (currencyGems.isToggled)
                {
                    best.text = Utils.FormatNumber(tradeItemData.Gems);
                }
                else
                {
                    best.text = Utils.FormatNumber(tradeItemData.Gold);
                }
            }
        }

        /// <summary>
        /// Re-assigning the trade re-runs its setter, which resets the mode and any half-built
        /// selection to the trade's current state before the redraw.
        /// </summary>
        private void OnTradeChanges(object sender, CallbackArgs e)
        {
            trade = trade;
            UpdateUI();
        }

        /// <summary>
        /// Builds a fresh summary from the reply dictionary; replies that arrive while no trade is
        /// set are ignored.
        /// </summary>
        private void OnGetTradeItem(object sender, NetworkEventDispatcher.EventArgs e)
        {
            GetTradeItemEvent getTradeItemEvent = e.evt as GetTradeItemEvent;
            if (getTradeItemEvent != null && trade != null)
            {
                Dictionary<string, object> item = getTradeItemEvent.item;
                TradeItemData tradeItemData = new TradeItemData();
                tradeItemData.UpdateFrom(item);
                this.tradeItemData = tradeItemData;
            }
        }

        /// <summary>
        /// Opens the detail view for the selection. For a catalog item it prefers the player's own
        /// inventory entry when one exists.
        /// </summary>
        private void OnInfo()
        {
            if (itemData != null || inventoryItemProxy != null)
            {
                ViewDetail viewDetail = Game.instance.views.ViewCreate<ViewDetail>();
                if (itemData != null)
                {
                    InventoryItem inventoryItem = Game.instance.user.FindInventoryItemByUid(itemData.uid);
                    if (inventoryItem != null)
                    {
                        viewDetail.item = inventoryItem;
                    }
                    else
                    {
                        viewDetail.item = itemData;
                    }
                }
                else
                {
                    viewDetail.item = inventoryItemProxy;
                }
                viewDetail.ViewShow();
            }
        }

        /// <summary>
        /// Blanks the amount label only when the price input is editable, which UpdateUI allows
        /// only while composing.
        /// </summary>
        public void OnSelect(BaseEventData eventData)
        {
            if (amountInput.interactable)
            {
                amount.text = string.Empty;
            }
        }

        /// <summary>
        /// Offer and Request are sent lowercased as tradeType in GetTradeItem, so renaming a member
        /// changes the string sent.
        /// </summary>
        public enum Mode
        {
            None,
            Offer,
            Request
        }
    }
}
