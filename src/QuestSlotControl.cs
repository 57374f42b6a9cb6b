/*
 * Shows one quest slot as a button and drives it from the Quest assigned through data. The data
 * setter and OnEnable/OnDisable keep the onChanges subscription only while the control is enabled,
 * and each change reruns UpdateUI, whose OnUpdateUI sets the locked, empty or in-progress look.
 * Update runs every frame to refresh the timer, progress bar and idle prompt from the quest's
 * state and end time. A click goes to TriggerQuestSlot, which chooses an unlock popup, quest
 * completion, result view, speedup popup or tavern view from the lock flag, state and type.
 * Completion pairs a server event listener that stores a chest uid with a command response that
 * opens the result view.
 */
using UnityEngine;
using System;
using TMPro;
using System.Linq;
using UnityEngine.UI;
using UnityEngine.Assertions;

namespace Bellanor
{
    public class QuestSlotControl : ObjectControl
    {
        /// <summary>
        /// Depending on the quest, this loads the quest uid for bosses, the adventure reward uid,
        /// or the first party member's head texture.
        /// </summary>
        public ImageLoader questContent;
        public TextMeshProUGUI questTimer;
        public Image lockImage;
        public Image bgLockImage;
        public Slider progressSlider;

        public Sprite backgroundEmpty;
        public Sprite backgroundQuesting;
        public Sprite backgroundCompleted;

        public TextMeshProUGUI idleText;
        public Image idleImage;

        public ButtonController button;
        public ButtonController lockedButton;

        /// <summary>
        /// The locked state uses an invisible pressed sprite and the unlocked state uses the
        /// questing background, and OnUpdateUI swaps between them.
        /// </summary>
        private SpriteState _lockedSprSt;
        private SpriteState _unlockedSprSt;

        /// <summary>
        /// OnCompleteQuestEvent sets this and ShopViewQuest consumes and clears it, so a chest is
        /// attached to only one result view.
        /// </summary>
        private string _chestUid = null;
        /// <summary>
        /// Created in Start and shared by every send from this slot, so response handlers added to
        /// it must remove themselves.
        /// </summary>
        private ServerCommand _command;

        /// <summary>
        /// Null when data is null or holds something other than a Quest.
        /// </summary>
        private Quest quest { get { return data as Quest; } }

        public override object data
        {
            get { return base.data; }
            set
            {
                // The old quest is unsubscribed before it is replaced, otherwise its changes would
                // keep redrawing this slot.
                if (quest != null)
                {
                    quest.callbackContext.onChanges -= OnQuestChange;
                }

                base.data = value;

                // This subscribes only while enabled, because OnEnable subscribes otherwise, so
                // the handler is never added twice.
                if (quest != null && isActiveAndEnabled)
                {
                    quest.callbackContext.onChanges += OnQuestChange;
                }
            }
        }

        protected override void Awake()
        {
            base.Awake();

            // The sprite states are built once, since OnUpdateUI reassigns them on every refresh.
            _lockedSprSt = new SpriteState();
            _lockedSprSt.pressedSprite = Game.instance.assets.GetInvisibleTexture();
            _unlockedSprSt = new SpriteState();
            _unlockedSprSt.pressedSprite = backgroundQuesting;
        }

        protected override void Start()
        {
            base.Start();
            _command = new ServerCommand();

            // Both buttons share one handler, which decides what to do from the quest's lock flag
            // and state.
            button.onClick.AddListener(TriggerQuestSlot);
            lockedButton.onClick.AddListener(TriggerQuestSlot);

            idleText.text = Game.instance.text.GetText("call_to_action_quest");
            idleImage.gameObject.SetActive(true);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            button.onClick.RemoveListener(TriggerQuestSlot);
            lockedButton.onClick.RemoveListener(TriggerQuestSlot);

            // This goes through the data setter, which detaches OnQuestChange from the quest.
            data = null;
        }

        protected override void OnEnable()
        {
            if (quest != null)
            {
                quest.callbackContext.onChanges += OnQuestChange;
            }

            // Changes made while the control was disabled were not observed, so the slot redraws
            // on enable.
            UpdateUI();
        }

        protected override void OnDisable()
        {
            if (quest != null)
            {
                quest.callbackContext.onChanges -= OnQuestChange;
            }
        }

        void OnQuestChange(object sender, CallbackArgs e)
        {
            UpdateUI();
        }

        protected override void OnUpdateUI()
        {
            if (quest != null)
            {
                questContent.gameObject.SetActive(quest.Uid.value != null || quest.Locked);
                // The unlocked state is the default here, and the locked branch below overrides
                // it.
                button.spriteState = _unlockedSprSt;

                if (quest.Locked == false)
                {
                    button.interactable = true;
                    lockImage.gameObject.SetActive(false);
                    bgLockImage.gameObject.SetActive(false);

                    if (quest.Uid.value != null)
                    {
                        questContent.gameObject.SetActive(true);
                        // Boss adventures load the quest uid directly, while other adventures load
                        // their reward data's uid.
                        if(quest.Type == "adventure")
                        {
                            if (quest.IsBoss)
                            {
                                questContent.LoadAsync(quest.Uid);
                            }
                            else
                            {
                                AdventureRewardData ard = Game.instance.user.FindAdventureRewardData(quest.Uid);
                                questContent.LoadAsync(ard.uid);
                            }
                        }
                        else
                        {
                            // For other quest types, the first party member's head is shown, and
                            // nothing loads when the party is empty or the customer is not found.
                            Customer customer = quest.Party.Count > 0 ? Game.instance.user.FindCustomerByUid(quest.Party[0]) : null;
                            if (customer != null)
                            {
                                questContent.LoadAsync(customer.headTextureName);
                            }
                        }

                        // Any state other than "done" shows the questing background, and Update
                        // overrides this every frame for "done" and "ack".
                        button.sprite = quest.State == "done" ? backgroundCompleted : backgroundQuesting;
                    }
                    else
                    {
                        button.sprite = backgroundEmpty;
                        questContent.gameObject.SetActive(false);
                    }
                }
                else
                {
                    questContent.gameObject.SetActive(false);
                    lockImage.gameObject.SetActive(true);
                    bgLockImage.gameObject.SetActive(true);
                    button.sprite = Game.instance.assets.GetInvisibleTexture();
                    button.spriteState = _lockedSprSt;
                    // A locked slot stays clickable only when the user can unlock another slot.
                    button.interactable = Game.instance.user.CanUnlockQuestSlot();
                    lockedButton.interactable = Game.instance.user.CanUnlockQuestSlot();
                }

            }
        }

        void Update()
        {
            if (quest != null)
            {
                questTimer.gameObject.SetActive(quest.State == "done" || quest.End.value > 0);
                // The idle prompt appears only on an unlocked slot with no state and no end time.
                // The image follows the text's activeInHierarchy, which is also false when a
                // parent is inactive.
                idleText.gameObject.SetActive(string.IsNullOrEmpty(quest.State) && quest.End.value <= 0 && quest.Locked == false);
                idleImage.gameObject.SetActive(idleText.gameObject.activeInHierarchy);

                // Finished quests show the "completed" text and background on every frame,
                // whatever OnUpdateUI set.
                if (quest.State == "done" || quest.State == "ack")
                {
                    progressSlider.gameObject.SetActive(false);
                    questTimer.text = Game.instance.text.GetText("completed");
                    button.sprite = backgroundCompleted;
                }
                else if (quest.End.value > 0)
                {
                    progressSlider.gameObject.SetActive(true);

                    // Progress is one minus the remaining milliseconds over End minus Begin. For
                    // example, with 15000 remaining and a span of 60000, the slider gets 0.75.
                    TimeSpan span = quest.LocalCompleteAt.Get() - DateTime.Now;
                    double duration = span.TotalMilliseconds;
                    double progress = 1.0 - duration / (quest.End.value - quest.Begin.value);
                    progressSlider.value = (float)progress;

                    // Under one second, including an overdue negative span, the timer shows "1s"
                    // instead of formatting the small value.
                    if (duration >= 1000)
                    {
                        questTimer.text = Utils.FormatTimeSpan(span);
                    }
                    else
                    {
                        questTimer.text = "1s";
                    }
                }
                else
                {
                    progressSlider.gameObject.SetActive(false);
                    progressSlider.value = 0;
                }
            }
            else
            {
                progressSlider.gameObject.SetActive(false);
            }
        }

        private void TriggerQuestSlot()
        {
            // Clicks are ignored while other views are busy.
            if (Game.instance.views.IsIdle() == false)
            {
                // another popup is in the way, exit out
                return;
            }

            if (quest.Locked.value == true)
            {
                // slot to buy!
                int numUnlocked = Game.instance.user.Quests.Count((x) => { return x.Locked == false; });

                // The number of unlocked slots is the index of the next slot to buy, so with 3
                // slots unlocked this fetches slot data 3.
                SlotData data = Game.instance.data.FindQuestSlot(numUnlocked);

                AlertPopupControl.Config cfg = new AlertPopupControl.Config();
                cfg.isFullscreen = false;
                cfg.ignoreBlur = true;
                cfg.topImage = "level_workers";
                cfg.title = Game.instance.text.GetText("slot_add_quest");
                cfg.body = Game.instance.text.GetText("slot_add_quest_description");
                cfg.button1 = new AlertPopupControl.Button();

                // Gold purchase requires the slot's level. Below it, a disabled button shows the
                // required level instead.
                if(Game.instance.user.Level >= data.level)
                {
                    cfg.button1.mode = AlertPopupControl.Button.Mode.Gold;
                    cfg.button1.goldCost = data.gold;
                    cfg.button1.text = Utils.abreviateNumber(data.gold, 1);
                    cfg.button1.action = () =>
                    {
                        _command.Send(
                            "command", "UnlockNextSlot",
                            "useGems", false,
                            "gemsPrediction", 0,
                            "kind", User.UNLOCK_SLOT_QUEST
                        );
                    };
                }
                else
                {
                    cfg.button1.mode = AlertPopupControl.Button.Mode.Custom;
                    cfg.button1.customImage = "level_player_empty";
                    cfg.button1.text = Utils.FormatNumber(data.level);
                    cfg.button1.interactable = false;
                }

                cfg.button2 = new AlertPopupControl.Button();
                cfg.button2.name = "BuyWithGemsButton";
                cfg.button2.mode = AlertPopupControl.Button.Mode.Gems;
                cfg.button2.gemsCost = data.gems;
                cfg.button2.text = Utils.FormatNumber(data.gems);
                // Buying with gems is always offered, and it sends the expected gem cost along
                // with useGems set to true.
                cfg.button2.action = () =>
                    {
                        Analytics.LogEvent(string.Format("Gems:Purchase:SlotUnlock:{0}:{1}", "Craft", cfg.button2.gemsCost));
                        Game.instance.soundManager.PlaySound(eSoundId.eSFX_CollectGems, null, eSoundId.eInvalidSoundId, 1.0f, 1.0f);

                        _command.Send(
                            "command", "UnlockNextSlot",
                            "useGems", true,
                            "gemsPrediction", data.gems,
                            "kind", User.UNLOCK_SLOT_QUEST
                        );
                    };

                AlertPopupControl.Show(cfg);
            }
            else if (quest.State == "done")
            {
                Game.instance.playerHud.isGoldLocked = true;

                // Both the event listener and the response handler are attached before Send so
                // that neither is missed. The event supplies the chest uid, and the response opens
                // the result view.
                Game.instance.serverEventDispatcher.AddListener<CompleteQuestEvent>(OnCompleteQuestEvent, NetworkEventDispatcher.Priority.Normal);
                _command.onServerResponseEvent += OnCompleteQuest;
                _command.Send("command", "CompleteQuest", "quest", quest.Index);
            }
            else if (quest.State == "ack")
            {
                // An acknowledged quest reopens its result view without a server call.
                ShopViewQuest();
            }
            else if (quest.Type.value != null)
            {
                // A quest that has a type but is neither done nor acknowledged is running. The
                // speedup popup sends FinishQuest with the instant gem cost read at confirm time.
                PopupUtils.PaySpeedupPopupShow(null, quest, () =>
                {
                    long gemCost = quest.instantGemCost;
                    _command.Send("command", "FinishQuest", "quest", quest.Index, "gemsPrediction", gemCost );
                }, null, false);
            }
            else
            {
                // An empty unlocked slot opens the tavern patron view.
                ViewTavernPatron view = Game.instance.views.ViewCreate<ViewTavernPatron>();
                view.ViewShow();
                Game.instance.soundManager.PlaySound(eSoundId.eSFX_CardListOpen, null, eSoundId.eInvalidSoundId, 1.0f, 1.0f);
            }
        }

        private void OnCompleteQuest()
        {
            // The handler detaches itself, so later sends on the shared command do not reopen the
            // view.
            _command.onServerResponseEvent -= OnCompleteQuest;
            ShopViewQuest();
        }

        private void OnCompleteQuestEvent(object sender, NetworkEventDispatcher.EventArgs args)
        {
            // The listener is one-shot and removes itself on the first event.
            Game.instance.serverEventDispatcher.RemoveListener<CompleteQuestEvent>(OnCompleteQuestEvent);
            CompleteQuestEvent evt = args.evt as CompleteQuestEvent;

            // Only a non-empty chest uid is kept, so quests without a chest leave no stale value.
            if (string.IsNullOrEmpty(evt.chestUid) == false)
            {
                _chestUid = evt.chestUid;
            }
        }

        private void ShopViewQuest()
        {
            ViewQuest view = Game.instance.views.ViewCreate<ViewQuest>();
            view.quest = quest;
            if (string.IsNullOrEmpty(_chestUid) == false)
            {
                // The chest is attached and the uid cleared, so reopening the view later does not
                // show the chest again.
                view.chest = Game.instance.user.FindInventoryItemProxyByUid(_chestUid);
                _chestUid = null;
            }
            view.ViewShow();
        }

    }
}
