/*
 * Drives the visitor trade dialog: it shows the requested item, its price and the visitor's lines,
 * and lets the player sell, buy, refuse, compliment, discount, surcharge, suggest another item or
 * bargain. Each action changes local state at once (energy, gold, inventory, visitor flags) and
 * appends a small record to _commandStack. Sell, buy and refuse flush that stack to the server as
 * one VisitorDialog command and close the view. Destruction and the energy refill path also flush
 * it. Energy change events call UpdateUI, which recomputes every button's state, while visitor
 * property events only swap the spoken line through UpdateDialog.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Bellanor
{
    /// <summary>
    /// Dialog panel for a single visitor; the visitor property must be assigned before Start runs,
    /// because Start subscribes to that visitor's properties and seeds the random generator from
    /// it.
    /// </summary>
    public class DialogControl : Control
    {
        /// <summary>
        /// Selects which dialog text key UpdateDialog builds; the lowercased name becomes part of
        /// the key, for example Compliment gives "on_compliment".
        /// </summary>
        private enum DialogMode { Start, Compliment, Discount, Surcharge, Suggest, Bargain }

        public float complimentSwapTime = 2f;
        /// <summary>
        /// Seconds a visitor line stays on screen before Update plays the intro animation backwards
        /// to hide it.
        /// </summary>
        public float dialogFadeTime = 5f;

        public ItemControl itemPrefab;
        public GameObject hdSpineRoot;
        public TextMeshProUGUI visitorName;
        public TextMeshProUGUI visitorLevelText;
        public TextMeshProUGUI visitorDialog;
        public RectTransform sellerItemContent;
        public RectTransform buyerItemContent;
        /// <summary>
        /// Instance cloned from itemPrefab in Start that shows the requested item, parented under
        /// the buyer or seller content depending on visitor type.
        /// </summary>
        private ItemControl itemControl;
        public TextMeshProUGUI itemName;
        public TextMeshProUGUI goldText;
        public TextMeshProUGUI actionText;
        public TextMeshProUGUI energyText;
        public Material positiveMat;
        public Material negativeMat;
        public ButtonController sellButton;
        public TextMeshProUGUI sellEnergy;
        public ButtonController surchargeButton;
        public TextMeshProUGUI surchargeEnergy;
        public ButtonController discountButton;
        public TextMeshProUGUI discountEnergy;
        public ButtonController suggestButton;
        public LongPress suggestLongPress;
        public RectTransform suggestContent;
        /// <summary>
        /// Second clone of itemPrefab that previews _suggestItem; UpdateSuggestButton switches it
        /// between regular and desaturated style.
        /// </summary>
        private ItemControl suggestControl;
        public TextMeshPro suggestEnergy;
        public TextMeshProUGUI suggestHoldToChange;
        public ButtonController buyerComplimentButton;
        public TextMeshProUGUI buyerComplimentEnergyGain;
        public TextMeshProUGUI buyerComplimentEnergySeparation;
        public TextMeshProUGUI buyerComplimentEnergyLoss;
        public ButtonController buyerRefuseButton;
        public TextMeshProUGUI buyerRefuseHeartEnergy;
        public ButtonController sellerComplimentButton;
        public TextMeshProUGUI sellerComplimentEnergyGain;
        public TextMeshProUGUI sellerComplimentEnergySeparation;
        public TextMeshProUGUI sellerComplimentEnergyLoss;
        public ButtonController buyButton;
        public TextMeshProUGUI buyEnergy;
        public ButtonController bargainButton;
        public TextMeshProUGUI bargainEnergy;
        public ButtonController sellerRefuseButton;
        public TextMeshProUGUI sellerRefuseHeartEnergy;
        public RectTransform buyerButtons;
        public RectTransform sellerButton;
        public UnityEngine.UI.Button infoButton;
        public TextMeshProUGUI howToExit;
        public Animation dialogAnimation;
        public AnimationClip dialogIn;
        public HeroDescriptionControl heroDescriptionPrefab;
        /// <summary>
        /// Only created on a first meeting with this customer; see Start.
        /// </summary>
        private HeroDescriptionControl _heroDescriptionControl;
        public RectTransform heroDescriptionContent;
        public RectTransform actionPanel;
        public RectTransform itemPanel;
        /// <summary>
        /// Starts true so Update cannot play the opening line before Start has decided whether the
        /// hero description is shown; it becomes false in Start's else branch or in OnClosing.
        /// </summary>
        private bool _heroDescriptionIsOpen = true;

        private Visitor _visitor;
        /// <summary>
        /// Assigning the visitor does not refresh the UI or move event subscriptions; Start reads
        /// it once to wire everything up.
        /// </summary>
        public Visitor visitor
        {
            get { return _visitor; }
            set
            {
                _visitor = value;
            }
        }

        /// <summary>
        /// Inventory view opened by a long press on suggest, kept so the selection handler can
        /// unsubscribe and close it.
        /// </summary>
        private ViewInventory _viewInventory;
        private ServerCommand _command;
        /// <summary>
        /// Item the suggest button will offer: the first suggestable item by default, or the one
        /// picked from the inventory view after a long press.
        /// </summary>
        private InventoryItemProxy _suggestItem;
        /// <summary>
        /// Created lazily on the first buyer or seller refresh and then reused, so later price
        /// changes animate from the previous value.
        /// </summary>
        private TextTweener _goldTweener;
        /// <summary>
        /// Handle to the visitor's dialog asset, loaded once in UpdateUI and unloaded in OnDestroy.
        /// </summary>
        private LoadingReference _hd;
        private bool _hasBeenInit;

        /// <summary>
        /// True while a line is showing; Update counts _dialogFadeTimer up to dialogFadeTime and
        /// then hides it.
        /// </summary>
        private bool _dialogVisible;
        private float _dialogFadeTimer;
        /// <summary>
        /// Result of the latest compliment roll; UpdateDialog uses it to pick the success or
        /// failure line, and OnCompliment uses it for the sound and button colour.
        /// </summary>
        private bool _hasEnergyWentUp;
        /// <summary>
        /// Pending dialog actions, each a dictionary with key "d" naming the action and, for some,
        /// "o" holding an extra value; sent and cleared together by FlushCommandStack.
        /// </summary>
        private System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>> _commandStack;
        /// <summary>
        /// Seeded with the visitor's Seed in Start, so the order of compliment rolls depends on
        /// that seed.
        /// </summary>
        private PRNG _random;

        protected override void Start()
        {
            base.Start();

            // One command object is reused for every flush from this control.
            _command = new ServerCommand();
            _commandStack = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>();

            // The button handlers are the parameterless overloads; the overloads that take a
            // sender and CallbackArg are the visitor property listeners wired further down.
            sellButton.onClick.AddListener(OnSell);
            sellButton.text = Game.instance.text.GetText("sell", true);
            buyerRefuseButton.onClick.AddListener(OnRefuse);
            buyerRefuseButton.text = Game.instance.text.GetText("refuse", true);
            sellerRefuseButton.onClick.AddListener(OnRefuse);
            sellerRefuseButton.text = Game.instance.text.GetText("refuse", true);
            buyButton.onClick.AddListener(OnBuy);
            buyButton.text = Game.instance.text.GetText("buy", true);
            surchargeButton.onClick.AddListener(OnSurcharge);
            surchargeButton.text = Game.instance.text.GetText("surcharge", true);
            discountButton.onClick.AddListener(OnDiscount);
            discountButton.text = Game.instance.text.GetText("discount", true);
            suggestLongPress.onLongPressStart += OnHoldSuggest;
            suggestButton.onClick.AddListener(OnSuggest);
            suggestButton.text = Game.instance.text.GetText("suggest", true);
            buyerComplimentButton.onClick.AddListener(OnCompliment);
            buyerComplimentButton.text = Game.instance.text.GetText("compliment", true);
            sellerComplimentButton.onClick.AddListener(OnCompliment);
            sellerComplimentButton.text = Game.instance.text.GetText("compliment", true);
            bargainButton.onClick.AddListener(OnBargain);
            bargainButton.text = Game.instance.text.GetText("bargain", true);
            infoButton.onClick.AddListener(OnInfo);

            actionText.text = Game.instance.text.GetText("action", true);
            energyText.text = Game.instance.text.GetText("energy", true);

            // These listeners only change the spoken line; the matching state changes and energy
            // costs happen in the parameterless handlers that set these properties.
            visitor.HasBeenDiscounted.onChange += OnDiscount;
            visitor.HasBeenSurcharged.onChange += OnSurcharge;
            visitor.BargainCount.onChange += OnBargain;
            visitor.CountChange.onChange += OnSuggest;

            _random = new PRNG(visitor.Seed);
            // Every energy change refreshes the whole panel through UpdateUI, which is how most
            // actions update their buttons.
            Game.instance.user.Energy.onChange += OnEnergyChange;

            itemControl = Control.Clone<ItemControl>(itemPrefab, true);
            // A buyer shows the item under the buyer area and a seller under the seller area; any
            // other type uses the seller area.
            itemControl.SetParent(visitor.Type == "buyer" ? buyerItemContent : sellerItemContent);
            itemControl.glowSamplingType = UIGlow.SamplingType._5x5;
            itemControl.fxSize = ItemControl.FxSize.Big;

            suggestControl = Control.Clone<ItemControl>(itemPrefab, true);
            suggestControl.SetParent(suggestContent);

            howToExit.text = Game.instance.text.GetText("dialog_how_to_exit", true);

            // Runs before the hero description branch so the panel already holds the item and
            // prices while the description covers it.
            UpdateUI();

            TutorialData tutorialData = Game.instance.data.tutorials["sell_item"];
            // The hero description appears only when this customer's flag is not yet set and the
            // sell_item tutorial is already done; setting the flag below makes it a one-time event
            // per customer.
            if ((!Game.instance.user.Flags.HasFlag(visitor.Customer.data.flag)) && (Game.instance.user.Tutorials.HasFlag(tutorialData.index)))
            {
                _heroDescriptionControl = Control.Clone<HeroDescriptionControl>(heroDescriptionPrefab, false);
                _heroDescriptionControl.SetParent(heroDescriptionContent);
                _heroDescriptionControl.hero = visitor.Customer;
                // The action and item panels stay hidden until OnClosing re-enables them.
                actionPanel.gameObject.SetActive(false);
                itemPanel.gameObject.SetActive(false);
                _heroDescriptionControl.onClosing += OnClosing;
                Game.instance.user.Flags.SetFlag(visitor.Customer.data.flag, true);
                Game.instance.soundManager.PlaySound(eSoundId.eSFX_AchievementUnlock);
            }
            else
            {
                // With no description to wait for, Update can play the Start line on the next
                // frame.
                _heroDescriptionIsOpen = false;
                Game.instance.soundManager.PlaySound(eSoundId.eSFX_CardListOpen);
            }
        }

        /// <summary>
        /// Tears down in a fixed order: asset handle, button listeners, model listeners, then any
        /// unsent actions are flushed before the view is closed.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();

            if (_hd != null)
            {
                // Removing the callback before unloading keeps a late load result from
                // instantiating into a destroyed object.
                _hd.OnAsyncResult -= OnSplineLoadingResult;
                _hd.Unload();
            }

            sellButton.onClick.RemoveListener(OnSell);
            buyerRefuseButton.onClick.RemoveListener(OnRefuse);
            sellerRefuseButton.onClick.RemoveListener(OnRefuse);
            buyButton.onClick.RemoveListener(OnBuy);
            surchargeButton.onClick.RemoveListener(OnSurcharge);
            discountButton.onClick.RemoveListener(OnDiscount);
            suggestLongPress.onLongPressStart -= OnHoldSuggest;
            suggestButton.onClick.RemoveListener(OnSuggest);
            buyerComplimentButton.onClick.RemoveListener(OnCompliment);
            sellerComplimentButton.onClick.RemoveListener(OnCompliment);
            bargainButton.onClick.RemoveListener(OnBargain);
            infoButton.onClick.RemoveListener(OnInfo);

            Unregister();

            // Actions such as compliments or surcharges stay in the stack until a final action;
            // this sends them if the dialog is left any other way.
            if (_commandStack.Count > 0)
            {
                FlushCommandStack();
            }

            OnExit();
        }

        private void Unregister()
        {
            Game.instance.user.Energy.onChange -= OnEnergyChange;
            visitor.CountChange.onChange -= OnSuggest;
            visitor.HasBeenDiscounted.onChange -= OnDiscount;
            visitor.HasBeenSurcharged.onChange -= OnSurcharge;
            visitor.BargainCount.onChange -= OnBargain;
        }

        /// <summary>
        /// Runs once per load because it unsubscribes itself first; on success the loaded prefab is
        /// instantiated under hdSpineRoot, keeping its local transform because worldPositionStays
        /// is false.
        /// </summary>
        private void OnSplineLoadingResult(LoadResult result)
        {
            _hd.OnAsyncResult -= OnSplineLoadingResult;

            if (result == LoadResult.Success)
            {
                GameObject spine = Instantiate(_hd.GetAsset<GameObject>()) as GameObject;

                if (spine != null)
                {
                    spine.transform.SetParent(hdSpineRoot.transform, false);
                }
            }
        }

        private bool CanDialog
        {
            get { return Game.instance.user.CanDialog(); }
        }

        /// <summary>
        /// Recomputes the whole panel from the visitor and the user's inventory; it does nothing
        /// until the visitor has a Uid.
        /// </summary>
        private void UpdateUI()
        {
            if ((visitor != null) && (visitor.Uid.value != null))
            {
                ItemData itemData = Game.instance.data.FindItem(visitor.RequestedUid);
                // Null when the user holds none of the requested item at that quality; sell,
                // discount and surcharge are then disabled.
                InventoryItemProxy requestedItem = Game.instance.user.FindInventoryItemProxyByUid(visitor.RequestedUid, visitor.RequestedQuality);
                
                visitorLevelText.text = string.Format("{0} {1}", Game.instance.text.GetText("level", true), visitor.Level.ToString());
                visitorName.text = visitor.Customer.data.name;
                // The dialog asset is requested only once, on the first refresh with a valid
                // visitor.
                if (_hd == null)
                {
                    _hd = new LoadingReference();
                    _hd.OnAsyncResult += OnSplineLoadingResult;
                    _hd.LoadAsync(visitor.Customer.dialogAssetName, typeof(GameObject));
                }

                // Quality 0 adds no prefix; quality 2, for example, adds the text for
                // "item_quality_2" followed by a space before the item name.
                string qualityFormatted = visitor.RequestedQuality > 0 ? Game.instance.data.GetText("item_quality_" + visitor.RequestedQuality) + " " : string.Empty;
                itemName.text = Utils.FormatTitle(qualityFormatted + itemData.name);
                // Shows the owned inventory entry if one exists, otherwise the static item data.
                itemControl.data = requestedItem != null ? (object)requestedItem : itemData;

                buyerButtons.gameObject.SetActive((visitor.Type == "buyer"));
                sellerButton.gameObject.SetActive((visitor.Type == "seller"));

                UpdateRefuse();

                if (visitor.Type == "buyer")
                {
                    // Price shown to a buyer; the material marks a discount as negative and a
                    // surcharge as positive, and a surcharge only applies when no discount did,
                    // because the checks are chained.
                    long price = visitor.GetSellPrice(itemData, requestedItem);
                    if (visitor.HasBeenDiscounted)
                    {
                        goldText.fontSharedMaterial = negativeMat;
                    }
                    else if (visitor.HasBeenSurcharged)
                    {
                        goldText.fontSharedMaterial = positiveMat;
                    }
                    if (_goldTweener == null)
                    {
                        _goldTweener = new TextTweener(goldText, price);
                    }
                    // Buyer prices use the plain "{0}" format; the seller branch leaves the
                    // tweener's format unchanged.
                    _goldTweener.format = "{0}";
                    _goldTweener.TweenTo(price, 0.25, TweenerEasing.Linear, null, 0f);

                    UpdateComplimentButton();
                    UpdateSellButton(itemData, requestedItem);
                    UpdateSurchargeButton(itemData, requestedItem);
                    UpdateDiscountButton(itemData, requestedItem);
                    UpdateSuggestButton(itemData, requestedItem);
                }
                else if (visitor.Type == "seller")
                {
                    // A seller's gold text turns positive once the player has bargained at least
                    // once.
                    long price = visitor.GetBuyPrice(itemData);
                    if (visitor.BargainCount > 0)
                    {
                        goldText.fontSharedMaterial = positiveMat;
                    }
                    if (_goldTweener == null)
                    {
                        _goldTweener = new TextTweener(goldText, price);
                    }
                    _goldTweener.TweenTo(price, 0.25, TweenerEasing.Linear, null, 0f);

                    UpdateComplimentButton();
                    UpdateBargainButton(itemData);
                    UpdateBuyButton(itemData);
                }

                // Visibility is set after the per-type updates; a button's parent holder is hidden
                // entirely when the user cannot take that action, rather than only made
                // non-interactable.
                bool userCanDialog = CanDialog;
                buyerRefuseButton.transform.parent.gameObject.SetActive(Game.instance.user.CanRefuseVisitor());
                sellerRefuseButton.transform.parent.gameObject.SetActive(Game.instance.user.CanRefuseVisitor());
                discountButton.transform.parent.gameObject.SetActive(userCanDialog);
                surchargeButton.transform.parent.gameObject.SetActive(userCanDialog);
                sellerComplimentButton.transform.parent.gameObject.SetActive(userCanDialog);
                buyerComplimentButton.transform.parent.gameObject.SetActive(userCanDialog);
                // Suggest is only offered to buyers and only when UpdateSuggestButton found an
                // item to suggest.
                suggestButton.transform.parent.gameObject.SetActive(userCanDialog && (visitor.Type == "buyer") && (_suggestItem != null));
            }
        }

        /// <summary>
        /// Shows the net energy effect of what was said before refusing: a surcharge adds and a
        /// discount subtracts. For example, surcharge 3 shows "+3", discount 2 shows "-2", and
        /// neither shows "0".
        /// </summary>
        private void UpdateRefuse()
        {
            long penalty = 0L;
            if (visitor.HasBeenSurcharged)
            {
                penalty += visitor.Surcharge;
            }
            if (visitor.HasBeenDiscounted)
            {
                penalty -= visitor.Discount;
            }
            if (visitor.Type == "buyer")
            {
                buyerRefuseHeartEnergy.text = string.Format((penalty > 0L ? "+{0}" : "{0}"), penalty);
                buyerRefuseHeartEnergy.ForceMeshUpdate();
            }
            else
            {
                sellerRefuseHeartEnergy.text = string.Format((penalty > 0L ? "+{0}" : "{0}"), penalty);
                sellerRefuseHeartEnergy.ForceMeshUpdate();
            }
        }

        private void UpdateBuyButton(ItemData itemData)
        {
            // Buying needs enough gold for the seller's price and at least one free storage slot;
            // for example, capacity 20 with 20 items blocks the button.
            buyButton.interactable = ((long)Game.instance.user.Gold >= visitor.GetBuyPrice(itemData)) && (Game.instance.user.StorageCapacity > (long)Game.instance.user.InventoryCount);
            buyEnergy.text = string.Format("+{0}", visitor.BuyEnergyCost);
            buyEnergy.ForceMeshUpdate();
        }

        private void UpdateBargainButton(ItemData itemData)
        {
            long energyCost = visitor.BargainEnergyCost;
            // When the refill prompt setting is on, the button stays active even without enough
            // energy so that OnBargain can offer a refill; it is always off once BargainCount
            // reaches sellerBargainMax.
            bargainButton.interactable = (Game.instance.settingsManager.refillEnergyPromptEnabled || ((long)Game.instance.user.Energy >= energyCost)) && ((long)visitor.BargainCount < Game.instance.data.Constants.sellerBargainMax);
            // A single space rather than an empty string keeps the text element's layout when the
            // cost is hidden.
            bargainEnergy.text = bargainButton.interactable ? string.Format("-{0}", energyCost) : " ";
        }

        private void UpdateSuggestButton(ItemData itemData, InventoryItemProxy requestedItem)
        {
            // Once a discount or surcharge has been applied, suggesting is no longer possible for
            // this visitor.
            if (visitor.HasBeenDiscounted || visitor.HasBeenSurcharged)
            {
                _suggestItem = null;
                suggestLongPress.enabled = false;
                suggestHoldToChange.text = string.Empty;
            }
            else
            {
                var items = visitor.GetSuggestableItems();
                _suggestItem = items.Count > 0 ? items[0] : null;
                // The long press that opens the inventory picker is only enabled when there is
                // more than one item to choose from.
                suggestLongPress.enabled = items.Count > 1;
                suggestHoldToChange.text = suggestLongPress.enabled ? Game.instance.text.GetText("hold_to_change", true) : string.Empty;
            }

            long energyCost = 0L;
            if (_suggestItem != null)
            {
                energyCost = visitor.GetSuggestEnergyCost(_suggestItem.InventoryItem.itemData);
                
            }

            // As with bargain, the refill prompt setting keeps the button active without enough
            // energy so that OnSuggest can show the refill popup.
            suggestButton.interactable = _suggestItem != null && (Game.instance.settingsManager.refillEnergyPromptEnabled || ((long)Game.instance.user.Energy >= energyCost));

            suggestEnergy.text = _suggestItem != null ? string.Format("-{0}", energyCost) : " ";

            // When the preview goes from desaturated to interactable, its data is cleared first so
            // the assignment below applies _suggestItem from an empty state under the new style.
            if (suggestControl.style == ItemControl.Style.Desaturate && suggestButton.interactable)
            {
                suggestControl.data = null;
            }        
            suggestControl.style = suggestButton.interactable ? ItemControl.Style.Regular : ItemControl.Style.Desaturate;
            suggestControl.data = _suggestItem;
        }

        /// <summary>
        /// Discount grants energy rather than costing it, so unlike surcharge there is no energy
        /// test; it needs an owned item and at most one of discount or surcharge per visitor.
        /// </summary>
        private void UpdateDiscountButton(ItemData itemData, InventoryItemProxy requestedItem)
        {
            long energyCost = visitor.DiscountEnergyCost;
            bool disable = (visitor.HasBeenSurcharged) || (visitor.HasBeenDiscounted);
            discountButton.interactable = (!disable) && (requestedItem != null) && (requestedItem.Quantity > 0L) && CanDialog;
            discountEnergy.text = !disable ? string.Format("+{0}", energyCost) : " ";
        }

        private void UpdateSurchargeButton(ItemData itemData, InventoryItemProxy requestedItem)
        {
            long energyCost = visitor.SurchargeEnergyCost;
            bool disable = (visitor.HasBeenSurcharged) || (visitor.HasBeenDiscounted);
            // Discount and surcharge are mutually exclusive: once either is set, both buttons turn
            // off and their energy labels blank.
            surchargeButton.interactable = (Game.instance.settingsManager.refillEnergyPromptEnabled || ((long)Game.instance.user.Energy >= energyCost)) && (!disable) && (requestedItem != null) && (requestedItem.Quantity > 0L) && CanDialog;
            surchargeEnergy.text = !disable ? string.Format("-{0}", energyCost) : " ";
        }

        private void UpdateSellButton(ItemData itemData, InventoryItemProxy requestedItem)
        {
            sellButton.interactable = (requestedItem != null) && (requestedItem.Quantity > 0L);
            sellEnergy.text = string.Format("+{0}", visitor.SellEnergyCost);
            sellEnergy.ForceMeshUpdate();
        }

        /// <summary>
        /// A compliment needs at least 1 energy because a failed roll costs 1, and each visitor can
        /// be complimented only once; the "gain/-1" labels show both outcomes.
        /// </summary>
        private void UpdateComplimentButton()
        {
            long energyGain = visitor.ComplimentEnergyGain;
            if (visitor.Type == "buyer")
            {
                buyerComplimentButton.interactable = !visitor.HasBeenComplimented && (long)Game.instance.user.Energy > 0L && (energyGain > 0L) && CanDialog;
                buyerComplimentEnergyGain.text = buyerComplimentButton.interactable ? energyGain.ToString() : string.Empty;
                buyerComplimentEnergySeparation.text = buyerComplimentButton.interactable ? "/" : string.Empty;
                buyerComplimentEnergyLoss.text = buyerComplimentButton.interactable ? "-1" : string.Empty;
            }
            else if (visitor.Type == "seller")
            {
                sellerComplimentButton.interactable = !visitor.HasBeenComplimented && (long)Game.instance.user.Energy > 0L && (energyGain > 0L) && CanDialog;
                sellerComplimentEnergyGain.text = sellerComplimentButton.interactable ? energyGain.ToString() : string.Empty;
                sellerComplimentEnergySeparation.text = sellerComplimentButton.interactable ? "/" : string.Empty;
                sellerComplimentEnergyLoss.text = sellerComplimentButton.interactable ? "-1" : string.Empty;
            }
        }

        /// <summary>
        /// Plays the opening line exactly once, on the first frame after any hero description is
        /// closed, then times out whatever line is showing.
        /// </summary>
        private void Update()
        {
            if (!_hasBeenInit && !_heroDescriptionIsOpen)
            {
                _hasBeenInit = true;
                UpdateDialog(DialogMode.Start);
            }

            if (_dialogVisible)
            {
                _dialogFadeTimer += Time.deltaTime;
                if (_dialogFadeTimer >= dialogFadeTime)
                {
                    _dialogVisible = false;
                    // Hides the line by playing the intro clip in reverse from its last frame.
                    dialogAnimation[dialogIn.name].speed = -1f;
                    dialogAnimation[dialogIn.name].time = dialogAnimation[dialogIn.name].length;
                    dialogAnimation.Play(dialogIn.name);
                }
            }
        }

        /// <summary>
        /// Before the refill command is sent, the open dialog's pending actions are flushed so the
        /// server receives them ahead of the refill.
        /// </summary>
        private void SetEnergyRefillPopup()
        {
            PopupUtils.EnergyRefillPopupShow(
                () =>
                {
                    ViewDialog dialogView = Game.instance.views.GetView<ViewDialog>();
                    if (dialogView != null)
                    {
                        dialogView.dialogControl.FlushCommandStack();
                    }

                    ServerCommand command = new ServerCommand();
                    long energyRefill = Game.instance.user.RefillEnergyCost;
                    command.Send("command", "RefillEnergy", "gemsPrediction", energyRefill);

                    Analytics.LogEvent("Gems:Purchase:RefillHearts:{0}", energyRefill);
                });
        }

        /// <summary>
        /// Listener for visitor property changes; it only shows the matching line, and the
        /// parameterless overload performs the action itself.
        /// </summary>
        private void OnSurcharge(object sender, CallbackArg e)
        {
            UpdateDialog(DialogMode.Surcharge);
        }

        private void OnSuggest(object sender, CallbackArg e)
        {
            UpdateDialog(DialogMode.Suggest);
        }

        private void OnDiscount(object sender, CallbackArg e)
        {
            UpdateDialog(DialogMode.Discount);
        }

        private void OnBargain(object sender, CallbackArg e)
        {
            UpdateDialog(DialogMode.Bargain);
        }

        /// <summary>
        /// Since most actions change energy, this is the main path that refreshes buttons and
        /// prices after an action.
        /// </summary>
        private void OnEnergyChange(object sender, CallbackArg e)
        {
            UpdateUI();
        }

        /// <summary>
        /// Builds a dialog key from the visitor Uid and the mode and falls back to a generic key
        /// when the visitor has no specific line; each call restarts the fade timer.
        /// </summary>
        private void UpdateDialog(DialogMode mode)
        {
            if (visitor != null)
            {
                _dialogFadeTimer = 0f;
                _dialogVisible = true;

                // Only compliments have a status suffix, for example "_success" after a roll that
                // raised energy.
                string status = (mode == DialogMode.Compliment) ? (_hasEnergyWentUp ? "_success" : "_failure") : string.Empty;
                string dialog;
                if (mode == DialogMode.Suggest)
                {
                    // Swap suggestion dialog every time a card is suggested
                    int dialogCount = (((visitor.Seed + visitor.CountChange) % 2) == 0) ? 1 : 2;
                    dialog = Game.instance.data.GetDialog(string.Format("{0}_on_suggest{1}", visitor.Uid, dialogCount), true);
                }
                else
                {
                    // For example, a discount gives "<uid>_on_discount1", and a failed compliment
                    // gives "<uid>_on_compliment_failure1".
                    dialog = Game.instance.data.GetDialog(string.Format("{0}_on_{1}{2}1", visitor.Uid, mode.ToString().ToLower(), status), true);
                }

                if (dialog == null)
                {
                    // The generic fallback has no status suffix, so both compliment outcomes share
                    // "on_compliment1".
                    dialog = Game.instance.data.GetDialog(string.Format("on_{0}1", mode.ToString().ToLower()), true);
                }
                                
                visitorDialog.text = dialog;
                visitorDialog.ForceMeshUpdate();

                dialogAnimation[dialogIn.name].speed = 1f;
                // PlayQueued lets a hide animation that is already playing finish before the intro
                // plays forwards again.
                dialogAnimation.PlayQueued(dialogIn.name);
            }
        }

        /// <summary>
        /// Clamps the target to the range from 0 to the energy_capacity modifier; for example, with
        /// cap 50, a target of 53 becomes 50 and a target of -1 becomes 0.
        /// </summary>
        private void SetUserEnergy(long energy)
        {
            long cap = (long)(Game.instance.user.Modifier.value["energy_capacity"]);
            long newEnergy = System.Convert.ToInt64(Mathf.Max(0, Mathf.Min(cap, energy)));
            // When energy is already full and stays full, Set is skipped and UpdateUI is called
            // directly so the buttons still refresh.
            if (((long)Game.instance.user.Energy == cap) && (newEnergy == cap)) //prevents animation from playing if set to max
            {
                UpdateUI();
            }
            else
            {
                Game.instance.user.Energy.Set(newEnergy);
            }
        }

        /// <summary>
        /// The action is recorded before the roll; only the local energy result depends on the
        /// roll.
        /// </summary>
        private void OnCompliment()
        {
            _commandStack.Add(new System.Collections.Generic.Dictionary<string, object>() {
                {"d", "compliment"}
            });

            visitor.HasBeenComplimented.Set(true);

            // Success chance scales with the customer's sociability: the roll must be below
            // sociability/10, so sociability 7 gives a threshold of 0.7.
            if (_random.nextFloat() < visitor.Customer.data.sociability / 10f)
            {
                long energyGain = visitor.ComplimentEnergyGain;
                SetUserEnergy((long)Game.instance.user.Energy + energyGain);
                _hasEnergyWentUp = true;
            }
            else
            {
                SetUserEnergy((long)Game.instance.user.Energy - 1L);
                _hasEnergyWentUp = false;
            }

            // Runs after _hasEnergyWentUp is set, because the line's key depends on it.
            UpdateDialog(DialogMode.Compliment);

            Game.instance.soundManager.PlaySound(eSoundId.eSFX_Compliment, _hasEnergyWentUp ? "SFX_Compliment_Success" : "SFX_Compliment_Fail");

            if (visitor.Type == "buyer")
            {
                buyerComplimentButton.buttonText.fontSharedMaterial = _hasEnergyWentUp ? positiveMat : negativeMat;
            }
            else if (visitor.Type == "seller")
            {
                sellerComplimentButton.buttonText.fontSharedMaterial = _hasEnergyWentUp ? positiveMat : negativeMat;
            }
        }

        /// <summary>
        /// Setting HasBeenDiscounted also fires the listener overload, which shows the discount
        /// line; the energy gain then refreshes the buttons, disabling both discount and surcharge.
        /// </summary>
        private void OnDiscount()
        {
            _commandStack.Add(new System.Collections.Generic.Dictionary<string, object>() {
                {"d", "discount"},
                {"o", 20}
            });

            // The amount stored in Discount is the energy value, so UpdateRefuse can later
            // subtract it.
            visitor.Discount.Set(visitor.DiscountEnergyCost);
            visitor.HasBeenDiscounted.Set(true);
            SetUserEnergy((long)Game.instance.user.Energy + visitor.DiscountEnergyCost);
        }

        private void OnSurcharge()
        {
            // The button can be active without enough energy when the refill prompt is enabled; in
            // that case this branch shows the refill popup and no action is recorded.
            if ((long)Game.instance.user.Energy >= visitor.SurchargeEnergyCost)
            {
                _commandStack.Add(new System.Collections.Generic.Dictionary<string, object>() {
                    {"d", "surcharge"},
                    {"o", 20}
                });

                visitor.Surcharge.Set(visitor.SurchargeEnergyCost);
                visitor.HasBeenSurcharged.Set(true);
                SetUserEnergy((long)Game.instance.user.Energy - visitor.SurchargeEnergyCost);
            }
            else
            {
                SetEnergyRefillPopup();
            }
        }

        /// <summary>
        /// Completes a sale to a buyer: the stack is flushed first, then energy, gold and inventory
        /// are updated locally and the view closes.
        /// </summary>
        private void OnSell()
        {
            visitor.TransactionSucceed();
            // Listeners are removed before the energy, gold and visitor changes below, so those
            // changes no longer reach this control's handlers.
            Unregister();
            _commandStack.Add(new System.Collections.Generic.Dictionary<string, object>() {
                {"d", "sell"}
            });
            FlushCommandStack();
            SetUserEnergy((long)Game.instance.user.Energy + visitor.SellEnergyCost);

            InventoryItemProxy requestedItem = Game.instance.user.FindInventoryItemProxyByUid(visitor.RequestedUid, visitor.RequestedQuality);
            Game.instance.user.Gold.Set((long)Game.instance.user.Gold + visitor.GetSellPrice(requestedItem.InventoryItem.itemData, requestedItem));
            // Decreases the count for the proxy's quality by one; for example, quality 2 with 5
            // held sends {"q2": 4}, and quality 0 uses the key "q".
            requestedItem.InventoryItem.UpdateFrom(new System.Collections.Generic.Dictionary<string, object>() {
                    {"q"+(requestedItem.Quality > 0 ? requestedItem.Quality.ToString() : string.Empty), requestedItem.Quantity - 1}
            });
            requestedItem.InventoryItem.SoldCount.Set((long)requestedItem.InventoryItem.SoldCount + 1);

            // Plays the sell effect on the shop's visitor figure before the visitor is reset.
            Game.instance.fxManager.SellItem(Game.instance.views.GetLayout<LayoutWorkshop>().ViewShop.GetVisitor(visitor.Uid));
            visitor.Reset();
            OnExit();
        }

        private void OnHoldSuggest()
        {
            Game.instance.soundManager.PlaySound(eSoundId.eSFX_CardListOpen);
            _viewInventory = Game.instance.views.ViewCreate<ViewInventory>();
            _viewInventory.contextObject = visitor;
            _viewInventory.onInventoryItemProxySelected += OnHoldSuggestItemSelected;
            _viewInventory.ViewShow();
            // Ends the press once the picker opens.
            suggestLongPress.OnPointerUp(null);
        }

        /// <summary>
        /// With enough energy for the chosen item, the picker closes and that item is suggested at
        /// once; otherwise the refill popup appears and the picker stays open.
        /// </summary>
        private void OnHoldSuggestItemSelected(InventoryItemProxy iip)
        {
            if ((long)Game.instance.user.Energy >= visitor.GetSuggestEnergyCost(iip.InventoryItem.itemData))
            {
                _viewInventory.onInventoryItemProxySelected -= OnHoldSuggestItemSelected;
                _viewInventory.ViewClose();

                _suggestItem = iip;
                OnSuggest();
            }
            else
            {
                SetEnergyRefillPopup();
            }
        }
        
        private void OnSuggest()
        {
            // Energy is checked against the cost of the current _suggestItem; when it falls short,
            // the refill popup opens.
            if ((long)Game.instance.user.Energy >= visitor.GetSuggestEnergyCost(_suggestItem.InventoryItem.itemData))
            {
                Game.instance.soundManager.PlaySound(eSoundId.eSFX_DialogSuggest);
                SuggestItem();
            }
            else
            {
                SetEnergyRefillPopup();
            }
        }

        /// <summary>
        /// Records the suggestion as "&lt;uid&gt;:&lt;quality&gt;" and replaces the visitor's
        /// requested item with it.
        /// </summary>
        private void SuggestItem()
        {
            _commandStack.Add(new System.Collections.Generic.Dictionary<string, object>() {
                {"d", "suggest"},
                {"o", _suggestItem.InventoryItem.Uid+":"+_suggestItem.Quality}
            });

            long cost = visitor.GetSuggestEnergyCost(_suggestItem.InventoryItem.itemData);
            visitor.RequestedUid = _suggestItem.Uid;
            visitor.RequestedQuality = _suggestItem.Quality;
            // Incrementing CountChange fires the suggest listener, which picks the alternating
            // line; the energy drop then refreshes the panel for the new requested item.
            visitor.CountChange.Set(visitor.CountChange + 1);
            SetUserEnergy((long)Game.instance.user.Energy - cost);
        }

        /// <summary>
        /// Refusing flushes the stack and applies RefuseEnergyCost, then resets the visitor and
        /// closes the view.
        /// </summary>
        private void OnRefuse()
        {
            Unregister();
            _commandStack.Add(new System.Collections.Generic.Dictionary<string, object>() {
                {"d", "refuse"}
            });
            FlushCommandStack();

            SetUserEnergy((long)Game.instance.user.Energy + visitor.RefuseEnergyCost);
            visitor.Reset();
            OnExit();

            if (!Game.instance.user.HasDoneRefuseTutorial())
            {
                ViewTutorial view = Game.instance.views.GetLayoutView<ViewTutorial>();
                if (view != null)
                {
                    // The refuse tutorial is only flagged when no tutorial is running or only a
                    // time-delay one is.
                    if ((view.currentTutorial == null) || (view.currentTutorial is TimeDelayTutorial))
                    {
                        Game.instance.user.triggerRefuseTutorial = true;
                    }
                }
            }
        }

        /// <summary>
        /// Sends all pending actions with the visitor's index in one VisitorDialog command; it is
        /// public so the refill popup can call it through ViewDialog.
        /// </summary>
        public void FlushCommandStack()
        {
            _command.Send("command", "VisitorDialog", "visitor", visitor.Index, "dialogs", _commandStack);
            _commandStack.Clear();
        }

        /// <summary>
        /// Completes a purchase from a seller: the stack is flushed, energy and gold are updated,
        /// and the item goes into the inventory.
        /// </summary>
        private void OnBuy()
        {
            visitor.TransactionSucceed();
            Unregister();
            _commandStack.Add(new System.Collections.Generic.Dictionary<string, object>() {
                {"d", "buy"}
            });
            FlushCommandStack();
            SetUserEnergy((long)Game.instance.user.Energy + visitor.BuyEnergyCost);

            ItemData itemData = Game.instance.data.FindItem(visitor.RequestedUid);
            InventoryItemProxy requestedItem = Game.instance.user.FindInventoryItemProxyByUid(visitor.RequestedUid, visitor.RequestedQuality);
            Game.instance.user.Gold.Set((long)Game.instance.user.Gold - visitor.GetBuyPrice(itemData));
            // An owned entry has its count for the requested quality raised by one; otherwise a
            // new inventory item is built from the static data and one unit is added.
            if (requestedItem != null)
            {
                requestedItem.InventoryItem.UpdateFrom(new System.Collections.Generic.Dictionary<string, object>() {
                    {"q"+(requestedItem.Quality > 0 ? requestedItem.Quality.ToString() : string.Empty), requestedItem.Quantity + 1}
                });
            }
            else
            {
                InventoryItem item = new InventoryItem();
                item.UpdateFrom(new System.Collections.Generic.Dictionary<string, object>() {
                });
                item.Price.Set(itemData.price);
                item.Uid = itemData.uid;
                item.ModifiedResources.value = new System.Collections.Generic.Dictionary<string, object>();
                // The item is added to the inventory first and then receives its quantity at the
                // requested quality.
                Game.instance.user.Inventory.Add(item);
                item.AddQuantityForQuality(1L, visitor.RequestedQuality);
            }

            Game.instance.fxManager.BuyItem(Game.instance.views.GetLayout<LayoutWorkshop>().ViewShop.GetVisitor(visitor.Uid));
            visitor.Reset();
            OnExit();
        }

        private void OnBargain()
        {
            if ((long)Game.instance.user.Energy >= visitor.BargainEnergyCost)
            {
                _commandStack.Add(new System.Collections.Generic.Dictionary<string, object>() {
                    {"d", "bargain"}
                });

            // Bargaining raises BargainCount, which shows the bargain line; the energy drop then
            // refreshes the buttons and the seller price.
            visitor.BargainCount.Set(visitor.BargainCount + 1);
                SetUserEnergy((long)Game.instance.user.Energy - visitor.BargainEnergyCost);
            }
            else
            {
                SetEnergyRefillPopup();
            }
        }

        /// <summary>
        /// Does nothing when the user cannot view item info; otherwise it prefers the owned entry
        /// and falls back to static data, and shows nothing if neither exists.
        /// </summary>
        private void OnInfo()
        {
            if (!Game.instance.user.CanViewItemInfo())
            {
                return;
            }

            InventoryItemProxy iip = Game.instance.user.FindInventoryItemProxyByUid(visitor.RequestedUid, visitor.RequestedQuality);
            if (iip != null)
            {
                ViewDetail viewDetail = Game.instance.views.ViewCreate<ViewDetail>();
                viewDetail.isPopup = true;
                viewDetail.item = iip;
                viewDetail.ViewShow();
            }
            else
            {
                ItemData itemData = Game.instance.data.FindItem(visitor.RequestedUid);
                if (itemData != null)
                {
                    ViewDetail viewDetail = Game.instance.views.ViewCreate<ViewDetail>();
                    viewDetail.isPopup = true;
                    viewDetail.item = itemData;
                    viewDetail.ViewShow();
                }
            }
        }

        /// <summary>
        /// Restores the panels hidden in Start; clearing _heroDescriptionIsOpen lets Update play
        /// the opening line.
        /// </summary>
        private void OnClosing()
        {
            actionPanel.gameObject.SetActive(true);
            itemPanel.gameObject.SetActive(true);
            _heroDescriptionIsOpen = false;
            _heroDescriptionControl.onClosing -= OnClosing;
        }

        /// <summary>
        /// Closes the dialog view if it is open; sell, buy, refuse and OnDestroy all end here.
        /// </summary>
        private void OnExit()
        {
            ViewDialog viewDialog = Game.instance.views.GetView<ViewDialog>();
            if (viewDialog != null)
            {
                viewDialog.ViewClose();
            }
        }
    }
}
