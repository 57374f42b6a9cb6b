/*
 * Runs the quest preparation screen for either a story quest or an adventure. Start wraps the
 * incoming data in one QuestInfo that is shared with the child QuestersControl and
 * QuestDetailControl. It also subscribes to that QuestInfo's quester and boss events, so the
 * header, the action button and the boss speech bubble follow changes. In adventure mode the
 * player can step through the available adventures, which swaps QuestInfo.data and respawns the
 * boss figure. OnReady either hands the party to ViewQuest or, when no quest slot is free, offers
 * a slot unlock.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
    public partial class QuestControl : Control
    {
        const string BOSS_NONE = null; 
        const string BOSS_IDLE = "Idle";
        const string BOSS_FIGHT = "Fight";

        public ButtonController exitButton;
        public UnityEngine.UI.Button exitPanelButton;
        public ButtonController actionButton;
        public ButtonController nextAdventureButton;
        public ButtonController prevAdventureButton;
        public RectTransform questDetailContent;
        public QuestDetailControl questDetailPrefab;
        public RectTransform questersContent;
        public QuestersControl questersPrefab;
        public ImageLoader questImage;
        public TMPro.TextMeshProUGUI questNameText;
        public TMPro.TextMeshProUGUI questLeaderText;
        public RectTransform adventureRewardContent;
        public ImageLoader rewardImage;
        public TMPro.TextMeshProUGUI rewardAmount;
        public TMPro.TextMeshProUGUI SIAmount;
        public TMPro.TextMeshProUGUI questDirective;
        public TMPro.TextMeshProUGUI bossDialog;
        public Animation bossDialogAnimation;
        public AnimationClip bossDialogAnimIn;
        public AnimationClip bossDialogAnimOut;
        public Material desaturate;
        public RectTransform bossSpawn;

        public QuestData questData { get; set; }
        public AdventureData adventureData { get; set; }
        public Quest quest { get; set; }

        /// <summary>
        /// Snapshot of the user's available adventures taken in Start; navigation indexes into it.
        /// </summary>
        AdventureData[] _adventuresList;

        /// <summary>
        /// Position of the shown adventure in _adventuresList, kept in range by the wrap-around in
        /// PrevAdventure and NextAdventure.
        /// </summary>
        int _currentAdventureIndex;

        QuestersControl _questersControl;
        QuestDetailControl _qdControl;
        Material _desaturate;
        
        QuestInfo _questInfo;
        ServerCommand _command;

        /// <summary>
        /// Created only in adventure mode; it holds the boss speech bubble states defined in the
        /// BossDialog part of this class.
        /// </summary>
        Machine _bossDialogMachine;


        /// <summary>
        /// Adventure whose boss was last spawned; UpdateBoss compares against it to decide whether
        /// to clone a new boss.
        /// </summary>
        AdventureData _lastAdventure;
        GameObject _lastBoss;

        /// <summary>
        /// Set once the bubble has been shown for the current boss, so repeated onBossChanged
        /// events do not replay it. It is cleared on hide and on adventure change.
        /// </summary>
        bool _dialogShown;

        protected override void Start()
        {
            base.Start();  

            // adventureData wins when both are set, and one of the two must be set, because
            // _questInfo is used right after.
            if (adventureData != null)
            {
                _questInfo = new QuestInfo(adventureData);
            }
            else if (questData != null)
            {
                _questInfo = new QuestInfo(questData);
            }

            _questInfo.onQuestersChange += OnQuestersChange;

            if (_desaturate == null)
            {
                _desaturate = Instantiate(desaturate) as Material;
            }

            actionButton.onClick.AddListener(OnReady);
            exitButton.onClick.AddListener(OnExit);
            exitPanelButton.onClick.AddListener(OnExit);
            nextAdventureButton.onClick.AddListener(NextAdventure);
            prevAdventureButton.onClick.AddListener(PrevAdventure);

            // Stays disabled until UpdateUI decides from the questers whether the party can start.
            actionButton.interactable = false;

            UpdateActionButton(_questInfo.data, false);
            
            _questersControl = Clone(questersPrefab);
            _questersControl.SetParent(questersContent);
            _questersControl.questInfo = _questInfo;


            _questInfo.onBossChanged += UpdateBossDialog;


            // In story quest mode the adventure navigation and the reward panel are hidden, and no
            // boss machine is created.
            if (_questInfo.questData != null)
            {
                questDirective.text = Game.instance.text.GetText("quest_story_top_text");

                nextAdventureButton.gameObject.SetActive(false);
                prevAdventureButton.gameObject.SetActive(false);
                adventureRewardContent.gameObject.SetActive(false);
            }
            else
            {
                questDirective.text = string.Empty;



                adventureRewardContent.gameObject.SetActive(true);

                _adventuresList = Game.instance.user.availableAdventures.ToArray();
                _currentAdventureIndex = Array.IndexOf(_adventuresList, adventureData);

                // Navigation arrows appear only when there is more than one adventure to step
                // through.
                nextAdventureButton.gameObject.SetActive(_adventuresList.Length > 1);      
                prevAdventureButton.gameObject.SetActive(_adventuresList.Length > 1);

                // The machine must exist before UpdateBoss, which queries and transitions it;
                // UpdateFsm ticks it through the scheduler.
                _bossDialogMachine = new Machine("Boss Dialog");
                Game.instance.gameScheduler.RegisterUpdate(UpdateFsm, Scheduler.Priority.Fsm);

                UpdateBoss();
            }


            _qdControl = Clone(questDetailPrefab);
            _qdControl.SetParent(questDetailContent);
            // questControl is assigned before questInfo because the questInfo setter runs
            // UpdateUI, which calls back into UpdateActionButton.
            _qdControl.questControl = this;
            _qdControl.questInfo = _questInfo;

            _command = new ServerCommand();

            UpdateUI();

            // Paired with the decrement in OnDestroy.
            Game.instance.playerHud.shortMenu++;
        }
	
        protected override void OnDestroy()
        {
            base.OnDestroy();

            _questInfo.onQuestersChange -= OnQuestersChange;
            _questInfo.onBossChanged -= UpdateBossDialog;

            actionButton.onClick.RemoveListener(OnReady);
            exitButton.onClick.RemoveListener(OnExit);
            Game.instance.gameScheduler.UnregisterUpdate(UpdateFsm);
            _desaturate = null;

            Game.instance.playerHud.shortMenu--;
        }

        void OnQuestersChange()
        {
            UpdateUI();
        }
        
        /// <summary>
        /// Refreshes the header and the action button from _questInfo; it runs on start, on quester
        /// changes and after navigation.
        /// </summary>
        void UpdateUI()
        {
            if (_questInfo.adventureData != null)
            {
                var astats = Game.instance.user.FindAdventureStatusByUid(_questInfo.adventureData.uid);

                questNameText.text = string.Format("{0} {1} ",
                                                   _questInfo.adventureData.name,
                                                   Utils.FormatToRoman(astats != null ? Convert.ToInt32(astats.isCompleted ? astats.boss : (astats.boss + 1)) : 1));
                questImage.LoadAsync(_questInfo.adventureData.uid);


                var ard = Game.instance.user.FindAdventureRewardData(_questInfo.adventureData.uid);
                var item = Game.instance.user.FindInventoryItemProxyByUid(ard.uid);

                // Shows how many of the reward item the user holds, or 0 if none is in the
                // inventory.
                SIAmount.text    = item != null ? item.Quantity.ToString() : "0" ;
                rewardImage.LoadAsync(ard.uid);
                rewardAmount.text = string.Format("{0}-{1}", ard.minQty, ard.maxQty);

                // An adventure can start with any party of at least one quester.
                actionButton.interactable = _questInfo.questers.Count > 0;
            }
            else if (questData != null)
            {
                var canStart = true;
                // Story quests take their image and leader line from the first quester, so the
                // list must not be empty here.
                questImage.LoadAsync(_questInfo.questers[0].headTextureName);

                questNameText.text = Game.instance.text.GetQuestsText(questData);

                // The leader's quest stage is shown as index + 1 in Roman numerals, so index 0
                // shows I.
                questLeaderText.text = string.Format(Game.instance.text.GetText("quest_leader"),
                    Utils.FormatTitle(_questInfo.questers[0].data.name),
                    Utils.FormatToRoman(_questInfo.questers[0].availableQuestData.index + 1));

                // The quest can start only if every quester is ready and carries the item the
                // quest requires; one failure disables the button.
                for (int i = 0; i < _questInfo.questers.Count; ++i)
                {
                    var quester = _questInfo.questers[i];
                    var req     = quester.GetRequiredItem(questData);
                    if (!quester.IsReady || !quester.HasRequiredItem(req.Key, req.Value))
                        canStart = false;
                }

                actionButton.interactable = canStart;
            }   
        }

        void OnExit()
        {
            Game.instance.views.GetView<ViewQuest>().ViewClose();
        }

        /// <summary>
        /// Starts the quest or adventure when a free quest slot exists; otherwise it offers to
        /// unlock the next quest slot.
        /// </summary>
        void OnReady()
        {
            var freeQuest = Game.instance.user.FindFreeQuest();

            if (freeQuest != null)
            {
                var customers = new List<Dictionary<string,object>>();
                // Builds one uid entry per slot that holds a hero; empty slots are skipped.
                foreach (var quester in _questersControl.questers)
                {
                    if (quester.hero != null)
                    {
                        if (!quester.hero.HasBrokenItems)
                        {
                            var parameters = new Dictionary<string, object>();
                            parameters.Add("uid", quester.hero.Uid);
                            customers.Add(parameters);
                        }
                        else
                        {
                            // A single hero with broken items aborts the whole start, so nothing
                            // is sent to ViewQuest.
                            Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("quest_hero_broken_item_warning"), InfoPanel.MessageType.Error);
                            return;
                        }
                    }
                }

                if (_questInfo.adventureData != null)
                {
                    var questView = Game.instance.views.GetView<ViewQuest>();
                    if (questView != null)
                    {
                        // isBoss tells ViewQuest whether this run is the boss fight rather than
                        // exploration.
                        questView.StartAdventure(adventureData, customers, _questInfo.isBoss);
                    }
                }
                else
                {
                    var questView = Game.instance.views.GetView<ViewQuest>();
                    if (questView != null)
                    {
                        questView.StartQuest(questData, customers);
                    }
                }
                
                Game.instance.soundManager.PlayMusicWithPriority(eMusicId.eMusic_StartQuest, eMusicPriority.high);
            }
            else
            {
                // The next slot is looked up by the count of unlocked quests. When no slot data is
                // found, an error message is shown instead of the popup.
                var slotData = Game.instance.data.FindQuestSlot(Game.instance.user.Quests.Count(x => !x.Locked));
                if (slotData != null)
                {
                    var config = new AlertPopupControl.Config();
                    config.isFullscreen = false;
                    config.ignoreBlur = true;
                    config.topImage = "level_workers";
                    config.title = Game.instance.text.GetText("slot_add_quest");
                    config.body = Game.instance.text.GetText("slot_add_quest_description");

                    config.button1 = new AlertPopupControl.Button();
                    // The gold unlock is offered only once the player reaches the slot's level.
                    // Below that level the button is disabled and shows the required level.
                    if (Game.instance.user.Level >= slotData.level)
                    {
                        config.button1.mode = AlertPopupControl.Button.Mode.Gold;
                        config.button1.goldCost = slotData.gold;
                        config.button1.text = Utils.abreviateNumber(slotData.gold, 1);
                        config.button1.interactable = Game.instance.user.ForceCanUnlockCraftingSlot;
                        config.button1.action = () =>
                        {
                            _command.Send(new object[] { "command", "UnlockNextSlot", "useGems", false, "gemsPrediction", 0, "kind", User.UNLOCK_SLOT_QUEST });
                        };
                    }
                    else
                    {
                        config.button1.mode = AlertPopupControl.Button.Mode.Custom;
                        config.button1.customImage = "level_player_empty";
                        config.button1.text = Utils.FormatNumber(slotData.level, ',');
                        config.button1.interactable = false;
                    }

                    config.button2 = new AlertPopupControl.Button();
                    config.button2.name = "BuyWithGemsButton";
                    config.button2.mode = AlertPopupControl.Button.Mode.Gems;
                    // The charged gems cost becomes 0 when ForceCanUnlockCraftingSlot is set.
                    config.button2.gemsCost = Game.instance.user.ForceCanUnlockCraftingSlot ? 0 : slotData.gems;
                    config.button2.text = Utils.FormatNumber(slotData.gems, ',');
                    config.button2.action = () =>
                    {
                        Analytics.LogEvent(string.Format("Gems:Purchase:SlotUnlock:{0}:{1}", "Craft", config.button2.gemsCost));
                        Game.instance.soundManager.PlaySound(eSoundId.eSFX_CollectGems, null);
                        _command.Send(new object[] { "command", "UnlockNextSlot", "useGems", true, "gemsPrediction", slotData.gems, "kind", User.UNLOCK_SLOT_QUEST });
                    };

                    AlertPopupControl.Show(config);
                }
                else
                {
                    Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("no_quest_slot"), InfoPanel.MessageType.Error);
                }
            }
        }


        /// <summary>
        /// Steps to the next higher index and wraps to 0 past the end; with 3 adventures, index 2
        /// goes to 0.
        /// </summary>
        private void PrevAdventure()
        {
            _currentAdventureIndex++;

            if (_currentAdventureIndex >= _adventuresList.Length)
                _currentAdventureIndex = 0;

            // The backing field is set directly so no onBossChanged fires during the switch.
            // UpdateBoss below then hides the bubble, since isBoss is now false.
            _questInfo._isBoss = false;


            _questInfo.data = _adventuresList[_currentAdventureIndex];
            // Reassigning the same QuestInfo makes the children refresh for the new data;
            // QuestDetailControl's setter reruns its UpdateUI.
            _questersControl.questInfo = _questInfo;
            _qdControl.questInfo = _questInfo;
            // adventureData is kept in step because UpdateBoss and PlayAdventureSound read it.
            adventureData = _questInfo.adventureData;

            UpdateUI();
            UpdateBoss();
            PlayAdventureSound();
        }

        /// <summary>
        /// Mirror of PrevAdventure that steps down instead; index 0 wraps to the last entry, so
        /// with 3 adventures 0 goes to 2.
        /// </summary>
        private void NextAdventure()
        {
            _currentAdventureIndex--;

            if (_currentAdventureIndex < 0)
                _currentAdventureIndex = _adventuresList.Length - 1;

            _questInfo._isBoss = false;

            _questInfo.data = _adventuresList[_currentAdventureIndex];
            _questersControl.questInfo = _questInfo;
            _qdControl.questInfo = _questInfo;
            adventureData = _questInfo.adventureData;

            UpdateUI();
            UpdateBoss();
            PlayAdventureSound();
        }

        /// <summary>
        /// A few adventure uids are mapped to a different location sound key; any other adventure
        /// uses its own uid as the key.
        /// </summary>
        void PlayAdventureSound()
        {
            switch(adventureData.uid)
            {
                case "forbiddenmeadow":
                    Game.instance.soundManager.PlaySound(eSoundId.eSFX_MissionLocations, "orcishvalley");
                    break;

                case "gloomymanor":
                    Game.instance.soundManager.PlaySound(eSoundId.eSFX_MissionLocations, "desertofdoom");
                    break;

                case "unholyland":
                    Game.instance.soundManager.PlaySound(eSoundId.eSFX_MissionLocations, "catacombs");
                    break;

                case "heretictemple":
                    Game.instance.soundManager.PlaySound(eSoundId.eSFX_MissionLocations, "pyramid");
                    break;

                case "hellishabyss":
                    Game.instance.soundManager.PlaySound(eSoundId.eSFX_MissionLocations, "dragonsnest");
                    break;

                default:
                    Game.instance.soundManager.PlaySound(eSoundId.eSFX_MissionLocations, adventureData.uid);
                    break;
            }
        }

        /// <summary>
        /// Adventures show the explore label unless the boss fight is selected, while boss fights
        /// and story quests show the ready label.
        /// </summary>
        public void UpdateActionButton(object data, bool isBoss)
        {
            if (data is AdventureData)
            {
                if (isBoss)
                {
                    actionButton.text = Game.instance.text.GetText("quest_preparation_ready");
                }
                else
                {
                    actionButton.text = Game.instance.text.GetText("quest_preparation_explore");
                }
            }
            else
            {
                actionButton.text = Game.instance.text.GetText("quest_preparation_ready");
            }
        }

        /// <summary>
        /// Scheduler callback; the machine is ticked only once it has started.
        /// </summary>
        void UpdateFsm()
        {
            if (_bossDialogMachine.started)
                _bossDialogMachine.Update();
        }

        void ShowBossDialog()
        {
            // Enters BossShowDialog only if it is not already active and the bubble has not yet
            // been shown for this boss. The flag is set either way, so later calls do nothing
            // until HideBossDialog or a new adventure clears it.
            if (!_bossDialogMachine.InIn<BossShowDialog>() && !_dialogShown)
            {
                _bossDialogMachine.TransitionTo(new BossShowDialog(this));
            }

            _dialogShown = true;
        }

        void HideBossDialog()
        {
            _dialogShown = false;
            // Leaving BossShowDialog early runs its TransitionOut, which plays the out clip.
            if (_bossDialogMachine.InIn<BossShowDialog>())
            {
                _bossDialogMachine.TransitionTo<BossDialogIdle>();
            }
        }

        /// <summary>
        /// Handler for QuestInfo.onBossChanged, which fires whenever isBoss is assigned.
        /// </summary>
        void UpdateBossDialog()
        {
            if (_questInfo.isBoss)
                ShowBossDialog();           
            else   
                HideBossDialog();
        }

        void UpdateBoss()
        {
            if (adventureData != null)
            {
                // A new boss is cloned from the asset named uid + "_boss" when the adventure
                // changed or none was shown yet; otherwise the existing instance is reused. The
                // condition binds as (changed || none) ? clone : _lastBoss.
                var boss = adventureData != _lastAdventure ||
                           _lastAdventure == null ? Game.instance.assets.CloneGameObject(adventureData.uid + "_boss") : _lastBoss;

                if (boss != null)
                {
                    if (adventureData != _lastAdventure)
                    {
                        // Old children are destroyed before the new boss is parented with
                        // worldPositionStays false, so it takes bossSpawn's layout.
                        bossSpawn.DestroyChildren();
                        boss.transform.SetParent(bossSpawn.transform, false);

                        _dialogShown = false;

                        // A bubble still showing for the previous boss is snapped away through
                        // BossRemoveDialog instead of animating out.
                        if (_bossDialogMachine.InIn<BossShowDialog>())
                        {
                            _bossDialogMachine.TransitionTo(new BossRemoveDialog(this));
                        }
                    }

                    var sccolor = boss.GetComponent<SpineSaturateMaterialChanger>();
                    sccolor.enabled = false;


                    var adventureStatus = Game.instance.user.FindAdventureStatusByUid(adventureData.uid);
                    var skeletonAnimation = boss.GetComponent<SkeletonAnimation>();

                    if (adventureStatus != null)
                    {
                        // The dialog key is built from the uid and the next boss stage; for
                        // example, uid "cave" with boss 0 gives "boss_cave_01".
                        bossDialog.text = Game.instance.text.GetDialogsText("boss_" + adventureData.uid + "_0" + (adventureStatus.boss + 1));
                        // The boss plays its Fight animation when it can be battled and Idle
                        // otherwise; adventures with no status always idle.
                        skeletonAnimation.AnimationName = adventureStatus.canBattleBoss ? BOSS_FIGHT : BOSS_IDLE;
                    }
                    else
                    {
                        skeletonAnimation.AnimationName = BOSS_IDLE;
                    }
                }
                else
                {
                    // When no boss object is available, the spawn point is emptied.
                    bossSpawn.DestroyChildren();
                }

                if (!_questInfo.isBoss)
                {
                    HideBossDialog();
                }

                // Stored even when null, so for the same adventure a missing boss is not cloned
                // again.
                _lastBoss = boss;
            }

            // Stored even without adventure data, so the next adventure is treated as changed and
            // gets a fresh boss.
            _lastAdventure = adventureData;
        }
    }
}
