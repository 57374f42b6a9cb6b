/*
 * Drives the options panel for a selected game module. It labels and tints the stat texts
 * according to the module's speciality, toggles the action buttons, and, for resource modules,
 * animates a bin's progress every frame. Assigning data swaps event subscriptions on the module's
 * resource and bin. Any change to those, to the user's modifiers or to the user's module-upgrade
 * slot calls UpdateUI. Button handlers pass work to the module itself, to a detail view, to
 * confirmation popups or to a server command. OnDestroy sets data to null so that the setter
 * detaches the resource and bin handlers before the object goes away.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;

namespace Bellanor
{
    /// <summary>
    /// The data property inherited from ObjectControl holds the module being shown, and every stat
    /// shown here is read through gameModule.
    /// </summary>
    public class ModuleOptionsControl : ObjectControl
    {
        public TextMeshProUGUI levelTxt;
        public TextMeshProUGUI nameTxt;
        public TextMeshProUGUI disciplineTxt;
        public TextMeshProUGUI separationTxt;
        public TextMeshProUGUI capacityTxt;
        public TextMeshProUGUI refillGemsTxt;
        public Image iconImg;
        public ButtonController moveBtn;
        public ButtonController flipBtn;
        public ButtonController refillBtn;
        public ButtonController storeBtn;
        public ButtonController exitBtn;
        public ButtonController upgradeBtn;
        public CraftingSlotControl upgradeSlot;
        public Slider binProgressSld;
        public TextMeshProUGUI resTimerTxt;
        public TextMeshProUGUI resRateTxt;
        public Material boostedFont;
        public Material unboostedFont;
        public Material redFont;
        /// <summary>
        /// Cloned by OnRefill for each refill confirmation, and the clone is handed to
        /// WindowManager as a popup.
        /// </summary>
        public ConfirmGemsPurchaseControl confirmGemsPrefab;

        /* Private fields */
        private Resource _resource;
        /// <summary>
        /// _resource and _bin are only set while the shown module has the Resource speciality. Both
        /// carry OnResourceChange subscriptions, which the data setter must remove before replacing
        /// them.
        /// </summary>
        private Bin _bin;

        /* Public Properties */
        public GameModule gameModule
        {
            get
            {
                // The as cast yields null when data is null or is not a GameModule, so callers
                // check gameModule for null first.
                return data as GameModule;
            }
        }

        public override object data
        {
            // Order matters here. The previous module is read through the getter while base.data
            // is still unchanged, and base.data is only replaced at the end, so cleanup always
            // acts on the old module.
            set
            {
                // Clean old resource/bin if resource module
                if (data != null && ((data as GameModule).module.speciality.speciality == ModuleSpecialityData.Speciality.Resource))
                {
                    // Handlers are removed only if they were attached. The old module's speciality
                    // decides whether any were attached.
                    if (_bin != null)
                    {
                        _bin.callbackContext.onChanges -= OnResourceChange;
                        _bin = null;
                    }
                    if (_resource != null)
                    {
                        _resource.callbackContext.onChanges -= OnResourceChange;
                        _resource = null;
                    }
                }

                // Set new resource/bin if not null
                if (value != null && ((value as GameModule).module.speciality.speciality == ModuleSpecialityData.Speciality.Resource))
                {
                    // The resource is looked up by the speciality uid. If none is found, both
                    // _resource and _bin stay null and the panel leaves the bin counters unfilled.
                    _resource = Game.instance.user.FindResourceByUid((value as GameModule).module.speciality.specialityUid);
                    if (_resource != null)
                    {
                        _resource.callbackContext.onChanges += OnResourceChange;
                    }
                    // The module's bin is the one whose Id equals the module Id. SingleOrDefault
                    // returns null when none match and throws when more than one does.
                    _bin = (_resource != null) ? _resource.Bins.SingleOrDefault(x => x.Id == (value as GameModule).module.Id) : null;
                    if (_bin != null)
                    {
                        _bin.callbackContext.onChanges += OnResourceChange;
                    }
                }
                // The upgrade slot gets the user's single shared ModuleUpgrade slot whenever any
                // module is shown, and null when the panel is cleared.
                upgradeSlot.data = (value != null) ? Game.instance.user.ModuleUpgrade : value;
                // Stored last, after the new subscriptions exist, so the getter returned the
                // previous module throughout the cleanup above.
                base.data = value;
            }
            get
            {
                return base.data;
            }
        }

        /* Monobehaviour implementation */
        protected override void Start()
        {
            base.Start();

            // Every listener added below is removed again in OnDestroy.
            moveBtn.text = Game.instance.text.GetText("move", true);
            moveBtn.onClick.AddListener(OnMove);

            flipBtn.text = Game.instance.text.GetText("flip", true);
            flipBtn.onClick.AddListener(OnFlip);

            upgradeBtn.text = Game.instance.text.GetText("upgrade", true);
            upgradeBtn.onClick.AddListener(OnUpgrade);

            storeBtn.text = Game.instance.text.GetText("store", true);
            storeBtn.onClick.AddListener(OnStore);

            exitBtn.text = Game.instance.text.GetText("cancel", true);
            exitBtn.onClick.AddListener(OnExit);

            refillBtn.text = Game.instance.text.GetText("refill", true);
            refillBtn.onClick.AddListener(OnRefill);

            // These subscriptions last for the control's whole lifetime, unlike the per-module
            // resource and bin ones that the data setter manages.
            Game.instance.user.Modifier.onChange += onModifierChange;
            Game.instance.user.ModuleUpgrade.callbackContext.onChanges += OnModuleUpdateChange;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            moveBtn.onClick.RemoveListener(OnMove);
            flipBtn.onClick.RemoveListener(OnFlip);
            upgradeBtn.onClick.RemoveListener(OnUpgrade);
            storeBtn.onClick.RemoveListener(OnStore);
            exitBtn.onClick.RemoveListener(OnExit);
            refillBtn.onClick.RemoveListener(OnRefill);
            // Clearing data runs the setter, which drops the resource and bin handlers and sets
            // the upgrade slot's data to null.
            data = null;

            Game.instance.user.Modifier.onChange -= onModifierChange;
            Game.instance.user.ModuleUpgrade.callbackContext.onChanges -= OnModuleUpdateChange;
        }
        /// <summary>
        /// A change to the upgrade slot can change which module occupies it, and that decides
        /// whether upgradeSlot, upgradeBtn and storeBtn are shown.
        /// </summary>
        private void OnModuleUpdateChange(object sender, CallbackArgs e)
        {
            UpdateUI();
        }

        /// <summary>
        /// Builds the panel in three passes, and later passes override earlier ones. First comes a
        /// default layout shared by every module, then a per-speciality switch, then a state check
        /// that hides actions for Locked and NewLimbo modules.
        /// </summary>
        protected override void OnUpdateUI()
        {
            if (gameModule != null)
            {
                // For a level 3 module this reads as the formatted "level" title followed by 3.
                this.levelTxt.text = string.Format("{0} {1}", Utils.FormatTitle(Game.instance.text.GetText("level", true)), this.gameModule.module.Level);
                this.nameTxt.text = this.gameModule.module.Data.name;

                this.levelTxt.gameObject.SetActive(true);
                this.flipBtn.gameObject.SetActive(true);
                // The slot appears only on the module that currently occupies the user's upgrade
                // slot. The empty-Id check keeps a module with no Id from matching an empty slot
                // Uid.
                this.upgradeSlot.gameObject.SetActive(((string)Game.instance.user.ModuleUpgrade.Uid) == gameModule.module.Id && !string.IsNullOrEmpty(gameModule.module.Id));
                // Upgrade and store are offered only when the user's own checks allow them and
                // this module is not the one being upgraded.
                this.upgradeBtn.gameObject.SetActive(Game.instance.user.CanUpgradeModule() && ((string)Game.instance.user.ModuleUpgrade.Uid) != gameModule.module.Id);
                this.storeBtn.gameObject.SetActive(Game.instance.user.CanPutModuleInLimbo() && ((string)Game.instance.user.ModuleUpgrade.Uid) != gameModule.module.Id);
                this.iconImg.gameObject.SetActive(true);
                this.disciplineTxt.gameObject.SetActive(true);
                this.separationTxt.gameObject.SetActive(true);
                this.capacityTxt.gameObject.SetActive(true);

                // Fonts are reset to unboosted on every pass, because a boosted or red material
                // set on an earlier pass would otherwise stick.
                this.disciplineTxt.fontSharedMaterial = this.unboostedFont;
                this.separationTxt.fontSharedMaterial = this.unboostedFont;
                this.capacityTxt.fontSharedMaterial = this.unboostedFont;
                // The slider and refill button start hidden, and only the Resource case can show
                // them again.
                this.binProgressSld.gameObject.SetActive(false);
                this.refillBtn.gameObject.SetActive(false);

                switch (gameModule.module.speciality.speciality)
                {
                    case ModuleSpecialityData.Speciality.Discipline:
                        this.iconImg.sprite = Game.instance.assets.GetTexture(this.gameModule.module.speciality.specialityUid);

                        // Without a modifier entry for this discipline, the counters keep whatever
                        // text they held from an earlier pass.
                        if (Game.instance.user.Modifier.value.ContainsKey(this.gameModule.module.speciality.specialityUid))
                        {
                            long amount = (long)Game.instance.user.Modifier.value[this.gameModule.module.speciality.specialityUid];
                            // The cap comes from the same key with a _capacity suffix. For a
                            // discipline uid x, the panel shows Modifier[x] /
                            // Modifier[x_capacity].
                            long max_amount = (long)Game.instance.user.Modifier.value[this.gameModule.module.speciality.specialityUid + "_capacity"];

                            this.disciplineTxt.text = amount.ToString();

                            // if not mastery show the rest
                            if (this.gameModule.module.speciality.specialityUid != "mastery")
                            {
                                this.separationTxt.text = "/";
                                this.capacityTxt.text = max_amount.ToString();
                            }
                            else
                            {
                                this.separationTxt.gameObject.SetActive(false);
                                this.capacityTxt.gameObject.SetActive(false);
                            }

                            if (this.gameModule.module.IsBoosted)
                            {
                                this.disciplineTxt.fontSharedMaterial = this.boostedFont;
                                this.separationTxt.fontSharedMaterial = this.boostedFont;
                                this.capacityTxt.fontSharedMaterial = this.boostedFont;
                            }
                            else
                            {
                                this.disciplineTxt.fontSharedMaterial = this.unboostedFont;
                                this.separationTxt.fontSharedMaterial = this.unboostedFont;
                                this.capacityTxt.fontSharedMaterial = this.unboostedFont;
                            }

                            // Red overrides the boost tint on the amount only. For example, 12
                            // against a max of 10 shows 12 in red, while the separator and cap
                            // keep their boosted or unboosted font.
                            if (amount > max_amount)
                            {
                                this.disciplineTxt.fontSharedMaterial = this.redFont;
                            }
                        }
                        break;
                    // Shown as "+" followed by the module's energy bonus, with the amount text
                    // hidden.
                    case ModuleSpecialityData.Speciality.EnergyBonus:
                        this.iconImg.sprite = Game.instance.assets.GetTexture("icon_energy");
                        this.disciplineTxt.gameObject.SetActive(false);
                        this.separationTxt.text = "+";
                        this.capacityTxt.text = this.gameModule.module.Data.energyBonus.ToString();
                        break;
                    // Appeal modules show no level, icon or stats, and offer no upgrade button.
                    case ModuleSpecialityData.Speciality.Appeal:
                        this.levelTxt.gameObject.SetActive(false);
                        this.upgradeBtn.gameObject.SetActive(false);
                        this.iconImg.gameObject.SetActive(false);
                        this.disciplineTxt.gameObject.SetActive(false);
                        this.separationTxt.gameObject.SetActive(false);
                        this.capacityTxt.gameObject.SetActive(false);
                        break;
                    case ModuleSpecialityData.Speciality.Resource:
                        this.iconImg.sprite = Game.instance.assets.GetTexture(this.gameModule.module.speciality.specialityUid);
                        // The slider shows only while the bin holds less than the module's
                        // capacity, for example 4 of 10. A full bin hides it, and Update then
                        // stops driving it.
                        this.binProgressSld.gameObject.SetActive(_bin != null && _bin.Quantity < gameModule.module.Data.capacity);

                        if (_resource != null && _bin != null)
                        {
                            // The refill amount is the free storage space, priced through GemCost.
                            // For example, Storage 100 with 70 stored gives 30. The button needs a
                            // positive amount and user level 3 or more.
                            long refillAmount = _resource.Storage - (long)_resource.Stored;
                            this.refillGemsTxt.text = Utils.FormatNumber(_resource.GemCost(refillAmount));
                            this.refillBtn.gameObject.SetActive(refillAmount > 0 && (long)Game.instance.user.Level >= 3);
                            this.disciplineTxt.text = _bin.Quantity.ToString();
                            this.separationTxt.text = "/";
                            this.capacityTxt.text = this.gameModule.module.Data.capacity.ToString();

                            // A bin holding more than capacity turns the quantity red.
                            if (_bin.Quantity > gameModule.module.Data.capacity)
                            {
                                this.disciplineTxt.fontSharedMaterial = this.redFont;
                            }
                        }
                        break;
                    // Storage, EnergyCapacity and Fusion each show one number in capacityTxt,
                    // taken from the module data field that matches the speciality.
                    case ModuleSpecialityData.Speciality.Storage:
                        this.iconImg.sprite = Game.instance.assets.GetTexture("icon_chest");
                        this.disciplineTxt.gameObject.SetActive(false);
                        this.separationTxt.gameObject.SetActive(false);
                        this.capacityTxt.text = this.gameModule.module.Data.storage.ToString();
                        break;
                    case ModuleSpecialityData.Speciality.EnergyCapacity:
                        // EnergyCapacity modules can never be stored, whatever the earlier
                        // storeBtn check decided.
                        this.storeBtn.gameObject.SetActive(false);
                        this.iconImg.sprite = Game.instance.assets.GetTexture("icon_energy");
                        this.disciplineTxt.gameObject.SetActive(false);
                        this.separationTxt.gameObject.SetActive(false);
                        this.capacityTxt.text = this.gameModule.module.Data.energyCapacity.ToString();
                        break;
                    case ModuleSpecialityData.Speciality.Fusion:
                        this.iconImg.sprite = Game.instance.assets.GetTexture("icon_fusion");
                        this.disciplineTxt.gameObject.SetActive(false);
                        this.separationTxt.gameObject.SetActive(false);
                        this.capacityTxt.text = this.gameModule.module.Data.fusionMax.ToString();
                        break;
                    default:
                        break;
                }

                // This runs after the switch, so a Locked module loses its level, upgrade, store
                // and slider even if its speciality case turned them on.
                if(gameModule.state == GameModule.State.Locked)
                {
                    this.levelTxt.gameObject.SetActive(false);
                    this.upgradeBtn.gameObject.SetActive(false);
                    this.storeBtn.gameObject.SetActive(false);
                    this.binProgressSld.gameObject.SetActive(false);
                }

                // NewLimbo modules keep the level text but lose upgrade, store and the slider.
                if(gameModule.state == GameModule.State.NewLimbo)
                {
                    this.upgradeBtn.gameObject.SetActive(false);
                    this.storeBtn.gameObject.SetActive(false);
                    this.binProgressSld.gameObject.SetActive(false);
                }
            }
        }

        void Update()
        {
            // Resource bin processing progress
            if (binProgressSld.gameObject.activeInHierarchy)
            {
                if (_resource != null)
                {
                    // The hourly rate is read from the user's modifiers under the speciality uid
                    // with a _rate suffix, followed by the localized per-hour suffix.
                    string modifier = gameModule.module.speciality.specialityUid + "_rate";
                    resRateTxt.text = Utils.FormatNumber((long)Game.instance.user.Modifier.value[modifier]) + Game.instance.text.GetText("boost_per_hour", true);
                    if (_resource.IsBoosted)
                    {
                        resRateTxt.fontSharedMaterial = boostedFont;
                    }
                    else
                    {
                        resRateTxt.fontSharedMaterial = unboostedFont;
                    }
                }
                if (_bin != null)
                {
                    // Progress is the elapsed fraction of the bin's current cycle, and End minus
                    // Begin is divided against milliseconds. With Begin 0, End 60000 and 15000 ms
                    // left, the slider gets 1 - 15000/60000 = 0.75.
                    TimeSpan until = _bin.LocalNextAt.Get() - DateTime.Now;
                    double currentTotal = until.TotalMilliseconds;
                    double totalTime = _bin.End.value - _bin.Begin.value;
                    double progressRatio =  1 - (currentTotal / totalTime);

                    binProgressSld.value = (float)progressRatio;

                    // Once the next time has passed, the timer shows a zero span rather than a
                    // negative one.
                    if (currentTotal <= 0)
                    {
                        until = new TimeSpan();
                    }
                    resTimerTxt.text = Utils.FormatTimeSpan(until);
                }
            }
        }

        /* Public Methods */
        public void OnMove()
        {
            // Toggles between Move and Still. Only entering Move also sets isClickMove on the
            // module.
            if (gameModule.moveMode == GameModule.MoveMode.Move)
            {
                gameModule.moveMode = GameModule.MoveMode.Still;
            }
            else
            {
                gameModule.moveMode = GameModule.MoveMode.Move;
                gameModule.isClickMove = true;
            }
        }

        public void OnFlip()
        {
            gameModule.OnFlipClick();
        }

        public void OnUpgrade()
        {
            // Opens a detail view for this module, with ignoreUnselect set before it is shown.
            ViewDetail modulDetails = Game.instance.views.ViewCreate<ViewDetail>();
            modulDetails.ignoreUnselect = true;
            modulDetails.module = gameModule.module;
            modulDetails.ViewShow();
        }

        public void OnRefill()
        {
            if (_resource != null)
            {   
                // Amount and price are recomputed at click time, the same way OnUpdateUI computes
                // them. The price is sent as gemsPrediction.
                long amount = _resource.Storage - (long)_resource.Stored;
                long gemsCost = _resource.GemCost(amount);
                // With too few gems, the missing-gems popup is shown instead and nothing is sent.
                if (Game.instance.user.Gems >= gemsCost)
                {
                    // Show confirm purchase dialog
                    var control = Clone<ConfirmGemsPurchaseControl>(confirmGemsPrefab);
                    // Runs when the dialog closes. Only Confirm hides the refill button and sends
                    // the command, using the amount and cost captured at click time.
                    control.Init(result =>
                    {
                        if (result == ConfirmGemsPurchaseControl.DialogResult.Confirm)
                        {
                            refillBtn.gameObject.SetActive(false);
                            Game.instance.ServerSend(
                                "command", "RefillResource",
                                "resource", _resource.Uid,
                                "amount", amount,
                                "gemsPrediction", gemsCost);
                        }
                    });
                    WindowManager.instance.SetPopupWindow(control, true, true);
                }
                else
                {
                    PopupUtils.MissingGemsShow(true);
                }
            }
        }

        public void OnStore()
        {
            string bodyString = Game.instance.text.GetText("place_module_in_limbo_confirmation1", true) + "\n" +
                    string.Format(Game.instance.text.GetText("place_module_in_limbo_confirmation2", true), gameModule.module.Data.name);
            // Captured in a local so the confirm callback acts on the module shown at click time,
            // even if data changes before the player confirms.
            GameModule gm = gameModule;
            // The confirm callback moves the module to limbo and plays the release sound.
            PopupUtils.ConfirmPopupShow(Game.instance.text.GetText("place_module_in_limbo_top", true), bodyString, Game.instance.text.GetText("place_module_in_limbo", true), string.Empty, () =>
            {
                gm.OnLimboClick();
                Game.instance.soundManager.PlaySound(eSoundId.eSFX_GenericItemRelease);
            }, null, false);
        }

        public void OnExit()
        {
            // A null module counts as not in Normal state.
            bool onNormalState = gameModule != null && gameModule.state == GameModule.State.Normal;
            GameModule.UnselectCurrent(onNormalState);
        }

        private void onModifierChange(object sender, CallbackArg e)
        {
            UpdateUI();
        }

        /// <summary>
        /// One handler serves both the resource and the bin change events.
        /// </summary>
        private void OnResourceChange(object sender, CallbackArgs e)
        {
            UpdateUI();
        }
    }
}
