/*
 * Shows one crafting slot and turns taps on it into game actions. Setting data moves the change
 * subscription to the new slot, so OnUpdateUI redraws the slot's look (background sprites, item or
 * module icon, lock overlay) whenever the slot reports a change. Update recomputes the timer text
 * and progress bar every frame from Begin, End, PausedAt and LocalCompleteAt.
 * TriggerCraftingSlotSelection branches on slot state: a locked slot opens an unlock popup, an
 * empty one opens the inventory, a finished one stores the item, applies the module upgrade or
 * opens the fusion window, and a running one offers a paid speed-up or a cancel. While visiting,
 * no tap listeners or change subscriptions are added, and module slots are drawn as empty.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
    public class CraftingSlotControl : ObjectControl
    {
        public RectTransform itemContent;
        public ImageLoader moduleImage;
        public ItemControl itemPrefab;
        /// <summary>
        /// Created lazily on the first OnUpdateUI call and reused after that;
        /// TriggerCraftingSlotSelection reads its sprite when storing an item, so it must exist
        /// before a tap.
        /// </summary>
        ItemControl itemControl;
        public TMPro.TextMeshPro craftingTimer;
        public TMPro.TextMeshProUGUI idleText;
        public Image idleImage;

        public Image lockImage;
        public Image bgLockImage;
        public Sprite backgroundEmpty, backgroundCrafting, backgroundCompleted;
        public Sprite backgroundEmptyAuto, backgroundCraftingAuto, backgroundCompletedAuto;
        public Material normalTextMat, autoTextMat;
        public ButtonController button;
        public ButtonController lockedButton;
        public Slider progressSlider;
        public Image progressSliderImage;
        public Sprite sliderImage;
        public Sprite sliderImageAuto;
        public FusionControl fusionPrefab;
        /// <summary>
        /// The effect objects are cloned in Awake and parented to this slot; the glow follows
        /// slot.Done, and the particle burst plays when an item is stored.
        /// </summary>
        ParticleSystem _storeItemFx;
        /// <summary>
        /// Holds the slot whose StoreItem command is in flight, so the response handler can check
        /// that slot later.
        /// </summary>
        Slot _storeItemSlot;
        GameObject _slotDoneFx;
        /// <summary>
        /// Pressed-state sprites for the button: the locked state presses to an invisible sprite,
        /// while auto and normal slots press to their crafting backgrounds.
        /// </summary>
        SpriteState _lockedSprSt, _autoSprSt, _craftSprSt;

        Slot slot
        {
            // Null when data is null or is not a Slot; most methods below check for that before
            // reading slot fields.
            get { return data as Slot; }
        }

        public override object data
        {
            get
            {
                return base.data;
            }
            set
            {
                // Unregister reads slot through data, so it has to run before base.data changes,
                // or the old slot would keep calling onSlotChange.
                Unregister();
                base.data = value;
                Register();
            }
        }

        /// <summary>
        /// Set only for module slots in OnUpdateUI, and used by Update for module progress; if the
        /// module can't be found, it keeps its previous value, which is zero at first.
        /// </summary>
        TimeSpan _timeToCraft;
        /// <summary>
        /// Guards against double subscription, since Register runs both from OnEnable and from the
        /// data setter.
        /// </summary>
        bool _registered;
        /// <summary>
        /// A single command object is shared by the unlock, store-item and module-upgrade requests.
        /// </summary>
        ServerCommand _command;

        protected override void Awake()
        {
            base.Awake();
            _slotDoneFx = Game.instance.assets.CloneGameObject("craftingSlotGlow");
            _slotDoneFx.transform.SetParent(transform, false);
            _storeItemFx = Game.instance.assets.CloneGameObject<ParticleSystem>("storeItemCraftSlotFx");
            _storeItemFx.transform.SetParent(transform, false);
            _command = new ServerCommand();
            // Starts visible; from then on Update ties it to idleText's visibility every frame.
            idleImage.gameObject.SetActive(true);

            _lockedSprSt = new SpriteState();
            // A locked slot's button gets an invisible sprite for both the normal and the pressed
            // state, so only the lock images show.
            _lockedSprSt.pressedSprite = Game.instance.assets.GetInvisibleTexture();

            _craftSprSt = new SpriteState();
            _craftSprSt.pressedSprite = backgroundCrafting;

            _autoSprSt = new SpriteState();
            _autoSprSt.pressedSprite = backgroundCraftingAuto;

            idleText.text = Game.instance.text.GetText("call_to_action_craft");
        }

        protected override void Start()
        {
            base.Start();

            //Make UI selectable if is not visiting
            if (!Game.instance.visiting)
            {
                // With no listeners, taps on either button do nothing while visiting.
                button.onClick.AddListener(TriggerCraftingSlotSelection);
                lockedButton.onClick.AddListener(TriggerCraftingSlotSelection);
            }
        }

        protected override void OnEnable()
        {
            // Changes made while disabled were not received, because OnDisable unsubscribes, so
            // the UI is refreshed right after subscribing again.
            Register();
            UpdateUI();
        }

        protected override void OnDisable()
        {
            Unregister();
        }

        protected override void OnDestroy()
        {
            button.onClick.RemoveListener(TriggerCraftingSlotSelection);
            lockedButton.onClick.RemoveListener(TriggerCraftingSlotSelection);
            // Going through the data setter unsubscribes from the current slot before the object
            // is destroyed.
            data = null;
            base.OnDestroy();
        }

        void Register()
        {
            // While visiting, no subscription is made, so the slot's look is only drawn on enable
            // and when data is set.
            if (!_registered && slot != null && !Game.instance.visiting)
            {
                _registered = true;
                slot.callbackContext.onChanges += onSlotChange;
            }
        }

        void Unregister()
        {
            // The _registered flag alone decides this, so calling it twice, or when nothing was
            // registered, does nothing.
            if (_registered && slot != null)
            {
                _registered = false;
                slot.callbackContext.onChanges -= onSlotChange;
            }
        }

        void onSlotChange(object sender, CallbackArgs e)
        {
            UpdateUI();
        }

        protected override void OnUpdateUI()
        {
            if (itemControl == null)
            {
                // Instantiated once and kept under itemContent; later calls only toggle it and
                // change its data.
                itemControl = Clone<ItemControl>(itemPrefab);
                itemControl.SetParent(itemContent);
            }

            if (slot != null)
            {
                idleText.fontSharedMaterial = slot.IsAuto ? autoTextMat : normalTextMat;
                // The button's normal text material follows the idle text, so auto slots use
                // autoTextMat in both places.
                button.textNormal = idleText.fontSharedMaterial;

                // A provisional value: the branches below turn itemContent on again for filled or
                // fusion slots.
                itemContent.gameObject.SetActive(slot.Uid.value != null || slot.Locked);
                // Hidden by default; only the "item" branch shows it again.
                itemControl.gameObject.SetActive(false);

                button.spriteState = slot.IsAuto ? _autoSprSt : _craftSprSt;
                progressSliderImage.sprite = slot.IsAuto ? sliderImageAuto : sliderImage;

                moduleImage.gameObject.SetActive(false);
                if (!slot.Locked)
                {
                    lockImage.gameObject.SetActive(false);
                    bgLockImage.gameObject.SetActive(false);


                    bool isDone = slot.Done;
                    _slotDoneFx.SetActive(isDone);

                    if (slot.Uid.value != null)
                    {
                        itemContent.gameObject.SetActive(true);

                        if ((string)slot.Type == "module")
                        {
                            //Little hack to disable module construction while visiting
                            if (!Game.instance.visiting)
                            {
                                moduleImage.gameObject.SetActive(true);
                                Module module = Game.instance.user.FindModuleById(slot.Uid.value);
                                if (module != null)
                                {
                                    // Cost data is looked up for the next level, since the slot holds
                                    // the upgrade from the current level; a missing module skips this.
                                    ModuleData moduleData = Game.instance.data.FindModule(module.Data.family, module.Level + 1);

                                    // moduleData.time is scaled by 1000 and read as milliseconds,
                                    // so a time of 90 gives 90000 ms, which is a TimeSpan of 1
                                    // minute 30 seconds.
                                    long milisecondsTimeToCraft = Convert.ToInt64(moduleData.time * 1000);
                                    _timeToCraft = TimeSpan.FromMilliseconds(milisecondsTimeToCraft);
                                }

                                // The icon load and the upgrade effect need both the module and
                                // the workshop layout with its shop view; if any of them is
                                // missing, only the time above is set.
                                LayoutWorkshop layoutWorkshop = Game.instance.views.GetLayout<LayoutWorkshop>();
                                if (module != null && layoutWorkshop != null)
                                {
                                    ViewShop viewShop = layoutWorkshop.ViewShop;
                                    if (viewShop != null)
                                    {
                                        GameModule gameModule = viewShop.FindGameModule(module.Id);

                                        moduleImage.LoadAsync(module.GetAssetName());
    
                                        // The upgrade effect only starts while the slot is still
                                        // crafting.
                                        if(!isDone && gameModule != null)
                                        {
                                            Game.instance.fxManager.ModuleStartUpgrade(gameModule);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                isDone = false;
                            }
                        }
                        else if ((string)slot.Type == "item")
                        {
                            itemControl.gameObject.SetActive(true);
                            // The item definition is looked up by the slot's Uid and handed to the
                            // item control to draw.
                            itemControl.data = Game.instance.data.FindItem(slot.Uid);
                        }

                        // Nested choice: done picks the completed background and anything else the
                        // crafting one, each in its auto variant; for example, IsAuto true and not
                        // done gives backgroundCraftingAuto.
                        button.sprite = isDone ? slot.IsAuto ? backgroundCompletedAuto : backgroundCompleted : slot.IsAuto ? backgroundCraftingAuto : backgroundCrafting;
                    }
                    else if ((string)slot.Type == "fusion")
                    {
                        // A fusion slot has no Uid but still shows content, using a fixed fusion
                        // icon and the same done/crafting background choice.
                        itemContent.gameObject.SetActive(true);
                        moduleImage.gameObject.SetActive(true);
                        moduleImage.LoadAsync("icon_fusion");
                        button.sprite = isDone ? slot.IsAuto ? backgroundCompletedAuto : backgroundCompleted : slot.IsAuto ? backgroundCraftingAuto : backgroundCrafting;
                    }
                    else
                    {
                        // An unlocked, empty slot that is not a fusion gets the empty background.
                        button.sprite = slot.IsAuto ? backgroundEmptyAuto : backgroundEmpty;
                    }
                }
                else
                {
                    lockImage.gameObject.SetActive(true);
                    bgLockImage.gameObject.SetActive(true);
                    // The background is hidden behind the lock images, and the pressed state is
                    // replaced so pressing shows nothing either.
                    button.sprite = Game.instance.assets.GetInvisibleTexture();
                    button.spriteState = _lockedSprSt;
                }
            }
        }

        /// <summary>
        /// Runs every frame so the countdown and the progress bar move without waiting for slot
        /// change events.
        /// </summary>
        void Update()
        {
            if (slot != null)
            {
                // Returns before any timer or slider logic, so a visited module slot never shows
                // progress, even when it is running.
                if (Game.instance.visiting && (string)slot.Type == "module")
                {
                    //Little hack to disable module construction while visiting
                    button.sprite = slot.IsAuto ? backgroundEmptyAuto : backgroundEmpty;
                    craftingTimer.gameObject.SetActive(false);
                    return;
                }

                // The timer shows for finished slots (as a collect or deploy prompt) and for
                // running or paused ones (End above zero).
                craftingTimer.gameObject.SetActive(slot.Done || slot.End.value > 0);
                idleText.gameObject.SetActive(!slot.Done && slot.End.value <= 0 && !slot.Locked);
                // activeInHierarchy is read right after idleText was set, so the image mirrors the
                // text, and both stay hidden if a parent is inactive.
                idleImage.gameObject.SetActive(idleText.gameObject.activeInHierarchy);

                // While visiting, a slot also counts as finished once its local completion time
                // has passed, even if Done is not set.
                if (slot.Done || (Game.instance.visiting && slot.LocalCompleteAt <= DateTime.Now))
                {
                    progressSlider.gameObject.SetActive(false);
                    if ((string)slot.Type != "module")
                    {
                        craftingTimer.text = Game.instance.text.GetText("call_to_action_collect");
                    }
                    else
                    {
                        craftingTimer.text = Game.instance.text.GetText("call_to_action_deploy");
                    }
                    button.sprite = slot.IsAuto ? backgroundCompletedAuto : backgroundCompleted;
                }
                else if (slot.PausedAt > 0)
                {
                    progressSlider.gameObject.SetActive(true);
                    craftingTimer.text = Game.instance.text.GetText("paused");
                    // End minus PausedAt is taken as the time left when the slot was paused; it is
                    // fixed, so the bar stays still while paused.
                    TimeSpan elapsedBeforePause = TimeSpan.FromMilliseconds(slot.End - slot.PausedAt);
                    double remaining = elapsedBeforePause.TotalMilliseconds;
                    double sliderValue;
                    if ((string)slot.Type == "module")
                    {
                        // Module progress is measured against the module's full crafting time; for
                        // example, _timeToCraft 60000 ms with 15000 ms left gives 0.75.
                        sliderValue = (_timeToCraft.TotalMilliseconds - remaining) / _timeToCraft.TotalMilliseconds;
                    }
                    else
                    {
                        // Other slot types use their own duration; for example, Begin 0, End
                        // 100000 and 25000 ms left gives 1 − 0.25 = 0.75.
                        sliderValue = 1 - remaining / (slot.End.value - slot.Begin.value);
                    }
                    progressSlider.value = (float)sliderValue;
                }
                else if (slot.End.value > 0)
                {
                    // While the server has not confirmed, the full duration End − Begin is shown
                    // and the slider is hidden.
                    if (!slot.isWaitingForServer)
                    {
                        progressSlider.gameObject.SetActive(true);
                        // The remaining time is counted against the local clock using the slot's
                        // LocalCompleteAt.
                        TimeSpan diff = slot.LocalCompleteAt.Get() - DateTime.Now;
                        double remaining = diff.TotalMilliseconds;
                        double sliderValue;
                        if ((string)slot.Type == "module")
                        {
                            sliderValue = (_timeToCraft.TotalMilliseconds - remaining) / _timeToCraft.TotalMilliseconds;
                        }
                        else
                        {
                            sliderValue = 1 - remaining / (slot.End.value - slot.Begin.value);
                        }
                        progressSlider.value = (float)sliderValue;
                        // Under one second left, a fixed "1" plus the seconds abbreviation is
                        // shown, so the timer never shows zero or a negative time before Done is
                        // set.
                        if (remaining >= 1000.0)
                        {
                            craftingTimer.text = Utils.FormatTimeSpan(diff);
                        }
                        else
                        {
                            craftingTimer.text = String.Format("1{0}", Game.instance.text.GetText("second_abv"));
                        }
                    }
                    else
                    {
                        TimeSpan diff = TimeSpan.FromMilliseconds(slot.End - slot.Begin);
                        craftingTimer.text = Utils.FormatTimeSpan(diff);
                        progressSlider.gameObject.SetActive(false);
                    }
                }
                else
                {
                    progressSlider.gameObject.SetActive(false);
                }
            }
            else
            {
                progressSlider.gameObject.SetActive(false);
            }
        }

        void TriggerCraftingSlotSelection()
        {

            // When this flag is set, every tap is ignored, including unlock, collect and speed-up.
            if(Game.instance.user.ForceCanotCraft)
            {
                return;
            }

            // Any store-item burst still showing is hidden before a new action starts.
            _storeItemFx.gameObject.SetActive(false);
            if (slot.Locked.value)
            {
                if (Game.instance.user.CanUnlockSlot())
                {
                    //Sends UnlockSlot command
                    SlotData slotData = Game.instance.data.FindCraftSlot(Game.instance.user.Slots.Count(x => !x.Locked));

                    AlertPopupControl.Config config = new AlertPopupControl.Config();
                    config.isFullscreen = false;
                    config.topImage = "icon_crafting";
                    config.title = Game.instance.text.GetText("slot_add_craft");
                    config.body = Game.instance.text.GetText("slot_add_craft_description");
                    config.button1 = new AlertPopupControl.Button();
                    // The gold option can only be used at or above the slot's required level;
                    // below it, the button shows the required level and can't be pressed.
                    if (Game.instance.user.Level >= slotData.level)
                    {
                        config.button1.mode = AlertPopupControl.Button.Mode.Gold;
                        config.button1.goldCost = slotData.gold;
                        config.button1.text = Utils.abreviateNumber(slotData.gold);
						// With ForceCanUnlockCraftingSlot set, the gold button is disabled, which
						// leaves the gems button as the way to unlock.
						config.button1.interactable = !Game.instance.user.ForceCanUnlockCraftingSlot;
                        config.button1.action = () =>
                        {
                            // A gold purchase sends useGems false and a zero gem prediction.
                            _command.Send(new object[] { "command", "UnlockNextSlot", "useGems", false, "gemsPrediction", 0, "kind", User.UNLOCK_SLOT_CRAFT });
                        };
                    }
                    else
                    {
                        config.button1.mode = AlertPopupControl.Button.Mode.Custom;
                        config.button1.customImage = "level_player_empty";
                        config.button1.text = Utils.FormatNumber(slotData.level);
                        config.button1.interactable = false;
                    }
                    config.button2 = new AlertPopupControl.Button();
                    config.button2.name = "BuyWithGemsCraftSlotButton";
                    config.button2.mode = AlertPopupControl.Button.Mode.Gems;
                    config.button2.gemsCost = Game.instance.user.ForceCanUnlockCraftingSlot ? 0 : slotData.gems;
                    config.button2.text = Utils.FormatNumber(slotData.gems);
                    config.button2.action = () =>
                    {
                        // The logged value is the cost set on the button, so it is zero when the
                        // force flag is set.
                        Analytics.LogEvent(string.Format("Gems:Purchase:SlotUnlock:{0}:{1}", "Craft", config.button2.gemsCost));

                        Game.instance.soundManager.PlaySound(eSoundId.eSFX_CollectGems);

                        _command.Send(new object[] { "command", "UnlockNextSlot", "useGems", true, "gemsPrediction", slotData.gems, "kind", User.UNLOCK_SLOT_CRAFT });
                    };
                    AlertPopupControl.Show(config);
                }
            }
            else if (slot.Uid.value == null && !slot.Done && (string)slot.Type != "fusion")
            {
                if (Game.instance.user.CanCraft())
                {
                    ViewInventory viewInventory = Game.instance.views.GetView<ViewInventory>();
                    if (viewInventory == null)
                    {
                        // The inventory view is reused if it exists and created otherwise, then
                        // given this slot as contextObject.
                        viewInventory = Game.instance.views.ViewCreate<ViewInventory>();
                    }
                    viewInventory.contextObject = slot;
                    if (!viewInventory.visible)
                    {
                        viewInventory.ViewShow();
                    }
                    //ir para o inventario de itens e modulos
                    Game.instance.soundManager.PlaySound(eSoundId.eSFX_CardListOpen);
                }
            }
            else if (slot.Done)
            {
                if ((string)slot.Type == "item")
                {

                    // The storage_capacity modifier is the limit; at or above it, only a warning
                    // is pushed and the slot stays finished.
                    if (Game.instance.user.InventoryCount >= (long)Game.instance.user.Modifier.value["storage_capacity"])
                    {
                        // The panel is found by object name each time; this branch uses that
                        // lookup, while the module branch uses Game.instance.infoPanel.
                        GameObject infoPanelGO = GameObject.Find("InfoPanel");
                        infoPanelGO.GetComponent<InfoPanel>().PushMessage(Game.instance.text.GetText("warning_inventory_full"), InfoPanel.MessageType.Error);
                    }
                    else
                    {
                        // Item Crafted: storeItem
                        _command.onServerResponseEvent += OnStoreItemServerResponseEvent;
                        // The one-shot response handler is attached before Send, so it is in place
                        // when the reply arrives; the handler removes itself.
                        _command.Send(new System.Object[] { "command", "StoreItem", "slot", slot.Index });
                        _storeItemSlot = slot;

                        // The predicted inventory count goes up before the server replies.
                        Game.instance.user.PredictedCount.Set(Game.instance.user.PredictedCount + 1);
                        // The fly-out effect reads slot.Uid and the item control's sprite here,
                        // before EndCrafting runs on the slot.
                        Game.instance.fxManager.StoreItem(slot.Uid, transform as RectTransform, itemControl.itemSpriteImage.GetComponent<SpriteRenderer>().sprite);

                        _storeItemFx.gameObject.SetActive(true);
                        _storeItemFx.Play(true);
                        slot.EndCrafting();
                    }
                }
                else if ((string)slot.Type == "module")
                {
                    //Module Crafted: upgradeModule
                    LayoutWorkshop layoutWorkshop = Game.instance.views.GetLayout<LayoutWorkshop>();
                    ViewShop viewShop = layoutWorkshop != null ? layoutWorkshop.ViewShop : null;

                    string moduleId = slot.Uid;
                    GameModule gameModule = viewShop != null ? viewShop.FindGameModule(moduleId) : null;
                    // A GameModule exists only when the workshop shop view is loaded and contains
                    // this module; otherwise the command is sent directly below.
                    if (gameModule != null)
                    {
                        //can only instantcraft A NEW module if there is space to build
                        if (!gameModule.CanUpgrade())
                        {
							// Without room for the upgraded footprint, the footprint is shown with
							// a warning, and the slot stays finished.
							gameModule.ShowUpgradeFootPrint();
                            Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("warning_upgrade_no_space"), InfoPanel.MessageType.Error);
                        }
                        else
                        {
							// The selection state is read before the upgrade; if a module was
							// selected, the module is looked up again by id afterwards and marked
							// Selected.
							bool moduleSelected = GameModule.hasCurrentSelected;
							// The slot is ended first, then the upgrade runs with this slot's
							// index.
							slot.EndCrafting();
                            gameModule.ExecuteUpgrade(slot.Index);
							if(moduleSelected)
							{
								gameModule = viewShop.FindGameModule(moduleId);
								gameModule.selectionMode = GameModule.SelectionMode.Selected;
							}
							Game.instance.soundManager.PlaySound(eSoundId.eSFX_ModuleComplete);
                        }
                    }
                    else
                    {
                        // Without a scene module, the upgrade is sent with zero position and
                        // orientation, and the slot index is added only when it is not negative.
                        List<object> commandList = new List<object>();
                        commandList.Add("command");
                        commandList.Add("UpgradeModule");
                        commandList.Add("x");
                        commandList.Add(0);
                        commandList.Add("y");
                        commandList.Add(0);
                        commandList.Add("o");
                        commandList.Add(0);
                        if (slot.Index >= 0)
                        {
                            commandList.Add("slot");
                            commandList.Add(slot.Index);
                        }

                        _command.Send(commandList.ToArray());

                        Module m = Game.instance.user.FindModuleById(slot.Uid);
                        if (m != null)
                        {
                            // The local level goes up before the server replies, so later lookups
                            // use the next level's data.
                            m.Level.Set(m.Level + 1);
                        }

                        Game.instance.soundManager.PlaySound(eSoundId.eSFX_ModuleComplete);
                        slot.EndCrafting();
                    }
                }
                else if((string)slot.Type == "fusion")
                {
                    FusionControl fusionControl = Clone<FusionControl>(fusionPrefab, false); //false - instantiate on the current scene
                    fusionControl.slot = slot;
                    // Fusion results are handled in a full-screen FusionControl that is given this
                    // slot.
                    WindowManager.instance.SetFullScreenWindow(fusionControl);
                }
            }
            else
            {
                // The remaining case is a slot that is still running: it gets the speed-up popup,
                // whose first callback pays gems to finish and whose second cancels.
                if (Game.instance.user.CanSpeedUpCraft())
                {
                    PopupUtils.PaySpeedupPopupShow(slot, null, 
                        () => {
                        long instantGemCost = slot.instantGemCost;
                        if ((string)slot.Type != "module")
                        {
                            // Non-module slots are named by index, and module slots by the literal
                            // "module".
                            Game.instance.ServerSend(new object[] { "command", "FinishSlotCraft", "slot", slot.Index, "gemsPrediction", instantGemCost });
                        }
                        else
                        {
                            Game.instance.ServerSend(new object[] { "command", "FinishSlotCraft", "slot", "module", "gemsPrediction", instantGemCost });
                        }
                        // The gems are taken off locally using the predicted cost before the
                        // server responds.
                        Game.instance.user.Gems.Set(Game.instance.user.Gems - instantGemCost);
                        slot.FinishCrafting();
                    },
                        () =>
                        {
                            if ((string)slot.Type != "module")
                            {
                                Game.instance.ServerSend(new object[] { "command", "CancelSlotCraft", "slot", slot.Index });
                            }
                            else
                            {
                                Game.instance.ServerSend(new object[] { "command", "CancelSlotCraft", "slot", "module" });

                                // For a module cancel, the upgrade effect on the scene module is
                                // stopped if the module and the shop view can both be found.
                                Module module = Game.instance.user.FindModuleById(slot.Uid.value);
                                LayoutWorkshop layoutWorkshop = Game.instance.views.GetLayout<LayoutWorkshop>();
                                ViewShop viewShop = layoutWorkshop != null ? layoutWorkshop.ViewShop : null;
                                GameModule gameModule = viewShop != null && module != null ? viewShop.FindGameModule(module.Id) : null;
                                if (gameModule != null)
                                {
                                    Game.instance.fxManager.ModuleStopUpgrade(gameModule, true);
                                }
                            }

                            // The local slot is cancelled after the command is sent, for both slot
                            // kinds.
                            slot.CancelCrafting();
                        }, true);
                }
            }
        }

        private void OnStoreItemServerResponseEvent()
        {
            // Detaches at once, so the handler runs for a single response even though _command is
            // shared.
            _command.onServerResponseEvent -= OnStoreItemServerResponseEvent;

            LayoutWorkshop layoutWorkshop = Game.instance.views.GetLayout<LayoutWorkshop>();
            // Worker XP effects play only when the stored slot has no Uid any more and the
            // workshop layout exists.
            if (_storeItemSlot.Uid.value == null && layoutWorkshop != null)
            {
                ViewShop viewShop = layoutWorkshop.ViewShop;

                foreach (INetworkEvent evt in _command.respondEvents)
                {
                    if (evt is WorkerGainXpEvent)
                    {
                        WorkerGainXpEvent workerGainXpEvt = (WorkerGainXpEvent)evt;
                        string w = workerGainXpEvt.worker["uid"] as string;
                        WorkerAI workerAi = viewShop.FindWorkerAi(w);
                        Worker worker = Game.instance.user.FindWorkerByUid(w);

                        long gained = workerGainXpEvt.gained;
                        //worker XP before server command handling
                        long xpBeforServerCommand = worker.Xp.value - gained;

                        if (workerAi != null)
                        {
                            // The effect runs only for a worker shown in the shop; other workers
                            // get no visual.
                            Game.instance.fxManager.AiGainXpFromBaseUiCam(transform, workerAi, xpBeforServerCommand, gained);
                        }
                    }
                }
            }
        }

    }
}
