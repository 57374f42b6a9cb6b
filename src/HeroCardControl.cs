/*
 * Shows one hero as a card in a list: name with level and XP bar, an animated body loaded in the
 * background, power with its boost state, skill icons, and a quest, rest, heal or ready status
 * with a countdown. Setting data, a CardInfo that wraps a Customer, moves the change subscriptions
 * from the previous hero's equipment slots and quest to the new hero's, and any of those changes
 * calls UpdateUI, which runs OnUpdateUI. Initialize must run before any body load, because it
 * creates the LoadingReference whose result arrives in OnLoadBody. Update redraws the status text
 * every frame and calls UpdateUI again when a rest or healing cooldown ends.
 */
using Spine;
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Bellanor
{
    public class HeroCardControl : CardControl
    {
        public RectTransform heroPrefabHolder;

        // hero info components
        public TMPro.TextMeshProUGUI heroName;
        public TMPro.TextMeshProUGUI notificationText;
        public Slider heroLevelProgress;
        public TMPro.TextMeshProUGUI heroLevelProgressText;
        public Image levelProgressFill;

        // equipment status
        public RectTransform equipmentStatus;
        public TMPro.TextMeshProUGUI equipmentStatusText;
        public Image equipmentStatusSetImage;

        // power components
        public RectTransform heroPower;
        public TextMeshProControl heroPowerText;
        public Image heroPowerIcon;
        public Sprite heroPowerSet;
        public Sprite heroPowerCity;
        public Sprite heroPowerBoth;

        // skills components
        public RectTransform heroSkillsRect;
        public TMPro.TextMeshProUGUI heroSkillsTitle;
        public ImageLoader[] heroSkillsImages;

        // status components
        public RectTransform status;
        public Image statusImage;
        public TMPro.TextMeshProUGUI statusText;
        public Sprite ready;
        public Sprite resting;
        public Sprite healing;
        public Sprite questing;

        // card properties
        public Image background;
        public Sprite normalCardUp;
        public Sprite normalCardDown;
        /// <summary>
        /// Pressed-state sprites that match the normal and red backgrounds; UpdateStatus swaps
        /// between them.
        /// </summary>
        private SpriteState normalSS;
        public Sprite redCardUp;
        public Sprite redCardDown;
        private SpriteState redSS;
        /// <summary>
        /// Seconds of ready idling before the idle2 animation plays; it is re-rolled after each
        /// play.
        /// </summary>
        private float _randomAnimTimerInterval;

        // hero 
        GameObject _heroBody = null;
        SkeletonAnimation _skeletonAnim = null;
        /// <summary>
        /// Seconds spent idling in the ready state since idle2 last started.
        /// </summary>
        float _idleTimerAnim = 0;

        // quest
        Quest _quest = null;

        LoadingReference _bodyReference;
        /// <summary>
        /// True while the hero was seen resting or healing, so Update can tell the first frame
        /// after the cooldown ends.
        /// </summary>
        bool _isInCooldown;

        /// <summary>
        /// Item handed to the list for each card: the mode, the Customer in data, and the quest the
        /// selection is for.
        /// </summary>
        public class CardInfo
        {
            public HeroControl.Mode mode;
            public object data;
            public QuestData questData;

            public CardInfo(HeroControl.Mode mode, object data, QuestData questData)
            {
                this.mode = mode;
                this.data = data;
                this.questData = questData;
            }
        }

        public override object data
        {
            get
            {
                return base.data;
            }

            // Handlers are removed before base.data changes, because hero and _quest still point
            // at the previous hero and its quest at this point.
            set
            {
                if (_quest != null)
                {
                    _quest.callbackContext.onChanges -= onQuestChange;
                }

                if (hero != null)
                {
                    hero.Weapon.callbackContext.onChanges -= OnHeroEquipmentChanges;
                    hero.BodyArmor.callbackContext.onChanges -= OnHeroEquipmentChanges;
                    hero.HelmetArmor.callbackContext.onChanges -= OnHeroEquipmentChanges;
                    hero.GloveArmor.callbackContext.onChanges -= OnHeroEquipmentChanges;
                    hero.BootArmor.callbackContext.onChanges -= OnHeroEquipmentChanges;
                    hero.Usable.callbackContext.onChanges -= OnHeroEquipmentChanges;
                    hero.Jewel.callbackContext.onChanges -= OnHeroEquipmentChanges;
                }

                base.data = value;

                // Looks for a quest that has ended or is "done" and whose party lists this hero's
                // uid, and subscribes to its changes so the status refreshes.
                if (data != null)
                {
                    // try to find a quest where this hero is in!
                    foreach (Quest quest in Game.instance.user.Quests)
                    {
                        if (quest.End.value > 0 || (string)quest.State == "done")
                        {
                            var party = quest.Party;
                            foreach (string uid in party)
                            {
                                if (uid == (string)hero.Uid)
                                {
                                    _quest = quest;
                                    _quest.callbackContext.onChanges += onQuestChange;
                                    break;
                                }
                            }
                        }
                    }
                }

                if (hero != null)
                {
                    hero.Weapon.callbackContext.onChanges += OnHeroEquipmentChanges;
                    hero.BodyArmor.callbackContext.onChanges += OnHeroEquipmentChanges;
                    hero.HelmetArmor.callbackContext.onChanges += OnHeroEquipmentChanges;
                    hero.GloveArmor.callbackContext.onChanges += OnHeroEquipmentChanges;
                    hero.BootArmor.callbackContext.onChanges += OnHeroEquipmentChanges;
                    hero.Usable.callbackContext.onChanges += OnHeroEquipmentChanges;
                    hero.Jewel.callbackContext.onChanges += OnHeroEquipmentChanges;

                    // Naming the GameObject after the hero uid, for example "abcCard", makes each
                    // card distinct in the scene hierarchy.
                    name = hero.Uid.value + "Card";
                }
            }
        }

        /// <summary>
        /// Returns null when data is null or its wrapped object is not a Customer; most UI methods
        /// check this first.
        /// </summary>
        private Customer hero
        {
            get
            {
                if (data != null)
                {
                    return (data as CardInfo).data as Customer;
                }

                return null;
            }
        }

        /// <summary>
        /// Unlike hero and questData, this reads data with no null check, so it can only be used
        /// while data is set.
        /// </summary>
        private HeroControl.Mode mode
        {
            get
            {
                return (data as CardInfo).mode;
            }
        }

        private QuestData questData
        {
            get
            {
                if (data != null)
                {
                    return (data as CardInfo).questData;
                }

                return null;
            }
        }

        protected override void Awake()
        {
            base.Awake();

            // The int overload of Random.Range excludes the upper bound, so the first idle2 wait
            // is 5 to 14 seconds.
            _randomAnimTimerInterval = UnityEngine.Random.Range(5, 15);

            normalSS = new SpriteState();
            normalSS.pressedSprite = this.normalCardDown;
            redSS = new SpriteState();
            redSS.pressedSprite = this.redCardDown;
        }

        protected override void Initialize()
        {
            base.Initialize();

            this.selectionButton.onClick.AddListener(OnSelection);
            // Created here rather than in Awake, so UpdateHero and OnLoadBody need Initialize to
            // have run first.
            _bodyReference = new LoadingReference();
            _bodyReference.OnAsyncResult += OnLoadBody;
        }

        protected override void Shutdown()
        {
            base.Shutdown();

            // Going through the data setter removes the hero's equipment and quest handlers before
            // the listeners and the loaded body are released.
            data = null;

            this.selectionButton.onClick.RemoveListener(OnSelection);
            _bodyReference.OnAsyncResult -= OnLoadBody;
            _bodyReference.Unload();
        }

        protected override void Start()
        {
            base.Start();

        }

        private void OnHeroEquipmentChanges(object sender, CallbackArgs e)
        {
            UpdateUI();
        }

        private void onQuestChange(object sender, CallbackArgs e)
        {
            UpdateUI();
        }

        protected override void OnUpdateUI()
        {
            if (hero != null)
            {
                UpdateHero();
                UpdateStatus();
                UpdateHeroPower();
                UpdateHeroSkills();
                UpdateNotification();


                // While the user has ForceSelectHero set, only the card whose hero uid matches it
                // can be clicked.
                selectionButton.interactable = true;
                if (Game.instance.user.ForceSelectHero != null)
                {
                    selectionButton.interactable = Game.instance.user.ForceSelectHero == (string)hero.Uid;
                }

                // This runs after UpdateNotification has already read the unseen state, so the
                // "new!" label still shows on this refresh and is cleared from the next one on.
                if (Game.instance.recentUnlockManager.customers.HasNotSeen(hero.data))
                {
                    Game.instance.recentUnlockManager.customers.SetSeen(hero.data);
                }

                // The hero's flag is set locally and sent to the server, but only if the flag was
                // not already set.
                if (!Game.instance.user.Flags.HasFlag(hero.data.flag))
                {
                    Game.instance.user.Flags.SetFlag(hero.data.flag, true);
                    Game.instance.ServerSend("command", "SetFlag", "flag", hero.data.flag, "value", true);
                }
            }
        }

        private void UpdateNotification()
        {
            if(hero != null && Game.instance.recentUnlockManager.customers.HasNotSeen(hero.data))
            {
                notificationText.text = string.Format("{0}!", Utils.FormatTitle(Game.instance.text.GetText("new")));
            }
            else
            {
                notificationText.text = string.Empty;
            }
        }

        /// <summary>
        /// Called by the LoadingReference when the async load started in UpdateHero finishes; a
        /// failed load leaves the holder empty.
        /// </summary>
        private void OnLoadBody(LoadResult result)
        {
            if (result == LoadResult.Success)
            {
                _heroBody = _bodyReference.Instanciate<GameObject>();
                // Passing false keeps the prefab's local layout rather than its world position.
                _heroBody.transform.SetParent(heroPrefabHolder.transform, false);

                _skeletonAnim = _heroBody.GetComponentInChildren<SkeletonAnimation>();
                if (_skeletonAnim != null)
                {
                    // The same tests Update uses: a negative QuestAt means questing, so the body
                    // walks; a future LocalNextQuestAt means injured or idle; otherwise idle.
                    if (hero.QuestAt < 0)
                    {
                        _skeletonAnim.AnimationName = "walking";
                    }
                    else if (hero.LocalNextQuestAt > DateTime.Now)
                    {
                        if (hero.IsInjured)
                        {
                            _skeletonAnim.AnimationName = "injured";
                        }
                        else
                        {
                            _skeletonAnim.AnimationName = "idle";
                        }
                    }
                    else
                    {
                        _skeletonAnim.AnimationName = "idle";
                    }
                }
            }
        }

        private void UpdateHero()
        {
            // Hidden by default; it is shown only when the hero is at or above max level.
            heroLevelProgressText.gameObject.SetActive(false);

            heroName.text = string.Empty;
            if (hero != null && !hero.isLocked)
            {

                heroLevelProgress.gameObject.SetActive(true);

                // Builds "name, abbreviation.level" from the localized "abbrevLevel" text, for
                // example "Name, X.5" at level 5.
                heroName.text = string.Format("{0}, {1}.{2}", hero.data.name, Utils.FormatTitle(Game.instance.text.GetText("abbrevLevel")), hero.Level.ToString());

                // At max level the bar is pinned full (0 to 1, value 1) in gray, with
                // "capped_level" when hero.unlock is set and "max_level" otherwise.
                if (hero.Level >= hero.maxLevel)
                {
                    if (hero.unlock != null)
                    {
                        heroLevelProgressText.text = Game.instance.text.GetText("capped_level");
                    }
                    else
                    {
                        heroLevelProgressText.text = Game.instance.text.GetText("max_level");
                    }

                    heroLevelProgressText.gameObject.SetActive(true);
                    levelProgressFill.sprite = Game.instance.assets.GetTexture("meter_gray");
                    heroLevelProgress.minValue = 0;
                    heroLevelProgress.maxValue = 1;
                    heroLevelProgress.value = 1;

                }
                else
                {
                    heroLevelProgress.minValue = 0;
                    // Below max level the bar runs from 0 to nextLevelXp and shows the current Xp,
                    // for example 40 of 100.
                    heroLevelProgress.maxValue = hero.nextLevelXp;
                    heroLevelProgress.value = hero.Xp;
                    levelProgressFill.sprite = Game.instance.assets.GetTexture("meter_green_fill");
                }
            }

            // Unity names an instantiated copy after its prefab plus "(Clone)", so a match means
            // the right body is already loaded and the reload is skipped.
            if (_heroBody != null && _heroBody.name == hero.data.miniAsset + "Card(Clone)")
            {
                return;
            }

            Utils.DestroyChildren(this.heroPrefabHolder, true);

            if (hero != null && !hero.isLocked)
            {
                // Cleared so Update and AnimComplete do not drive the animation of the body that
                // was just destroyed while the new one loads.
                _skeletonAnim = null;

                _bodyReference.LoadAsync(hero.data.miniAsset + "Card", typeof(UnityEngine.GameObject));
            }
        }

        /// <summary>
        /// Sets the card to the normal background, then switches to red while the hero is questing
        /// or in cooldown.
        /// </summary>
        private void UpdateStatus()
        {
            background.sprite = this.normalCardUp;
            selectionButton.spriteState = this.normalSS;

            status.gameObject.SetActive(false);

            if (!hero.isLocked)
            {
                status.gameObject.SetActive(true);

                if ((hero.QuestAt < 0) || (hero.LocalNextQuestAt > DateTime.Now))
                {
                    background.sprite = this.redCardUp;
                    selectionButton.spriteState = this.redSS;
                }
            }
        }

        /// <summary>
        /// Chooses the power text material, the icon and the equipment status line from the boost
        /// values.
        /// </summary>
        private void UpdateHeroPower()
        {
            heroPower.gameObject.SetActive(false);
            equipmentStatus.gameObject.SetActive(false);

            if (!hero.isLocked)
            {
                heroPower.gameObject.SetActive(true);
                heroPowerIcon.gameObject.SetActive(false);
                Customer.HeroPowerInfo powerInfo = hero.GetHeroPowerInfo(hero.powers);

                heroPowerText.text = Utils.FormatNumber(powerInfo.power);
                // A city boost takes priority: the icon is "both" when a set bonus is also active
                // and "city" when not. Example: boostPower 0 and equipSetPower 12 fall to the next
                // branch and give "setboosted" with the set icon.
                if (powerInfo.boostPower > 0)
                {
                    heroPowerText.SetMaterial("boosted");

                    equipmentStatus.gameObject.SetActive(true);
                    equipmentStatusText.text = Game.instance.text.GetText("equipment_info_set_active3");
                    heroPowerIcon.gameObject.SetActive(true);
                    if (powerInfo.equipSetPower > 0)
                    {
                        heroPowerIcon.sprite = heroPowerBoth;
                        equipmentStatusSetImage.gameObject.SetActive(true);
                    }
                    else
                    {
                        heroPowerIcon.sprite = heroPowerCity;
                        equipmentStatusSetImage.gameObject.SetActive(false);
                    }
                }
                else if (powerInfo.equipSetPower > 0)
                {
                    heroPowerText.SetMaterial("setboosted");

                    equipmentStatus.gameObject.SetActive(true);
                    equipmentStatusText.text = Game.instance.text.GetText("equipment_info_set_active1");
                    equipmentStatusSetImage.gameObject.SetActive(true);

                    heroPowerIcon.gameObject.SetActive(true);
                    heroPowerIcon.sprite = heroPowerSet;
                }
                else
                {
                    heroPowerText.SetMaterial("notboosted");
                }
            }
        }

        private void UpdateHeroSkills()
        {
            heroSkillsRect.gameObject.SetActive(false);
            if (!hero.isLocked)
            {
                heroSkillsRect.gameObject.SetActive(true);
                heroSkillsTitle.text = Game.instance.text.GetText("disciplines");

                // The loop stops at whichever is shorter, the hero's powers or the image slots.
                // Slots past the power count are left as they were.
                for (int i = 0; i < hero.PowersInfo.Count; ++i)
                {
                    if (i >= heroSkillsImages.Length)
                    {
                        break;
                    }

                    Customer.PowerInfo powerInfo = hero.PowersInfo[i];

                    if (hero.Level >= powerInfo.levelReq)
                    {
                        heroSkillsImages[i].gameObject.SetActive(true);

                        // A power uid ending in a digit has that digit replaced by "1" before
                        // "_small" is added: "abc3" loads "abc1_small", while "abc" loads
                        // "abc_small".
                        string str = powerInfo.power.uid.Substring(powerInfo.power.uid.Length - 1);
                        int n = 0;
                        bool isNumeric = int.TryParse(str, out n);
                        string normalputOrFirstput = isNumeric ? powerInfo.power.uid.Substring(0, powerInfo.power.uid.Length - 1) + "1" : powerInfo.power.uid;

                        heroSkillsImages[i].LoadAsync(normalputOrFirstput + "_small");
                    }
                    else
                    {
                        heroSkillsImages[i].gameObject.SetActive(false);
                    }
                }
            }
        }

        private void Update()
        {
            // Nothing to show until the card has data
            if (data == null)
            {
                return;
            }

            if (hero != null && !hero.isLocked)
            {
                if (hero.QuestAt < 0)
                {
                    if (_quest != null)
                    {
                        // Counts down to the quest's local completion time; a quest that is
                        // "done", or no quest found, shows "completed".
                        TimeSpan timeToFinish = _quest.LocalCompleteAt.Get() - DateTime.Now;
                        if ((string)_quest.State == "done")
                        {
                            timeToFinish = TimeSpan.Zero;
                        }

                        statusText.text = ((string)_quest.State) == "done" ? Game.instance.text.GetText("completed") : Utils.FormatTimeSpan(timeToFinish);
                    }
                    else
                    {
                        statusText.text = Game.instance.text.GetText("completed");
                    }

                    statusImage.sprite = questing;
                }
                else if (hero.LocalNextQuestAt > DateTime.Now)
                {
                    _isInCooldown = true;

                    // Shows the healing or resting label followed by the time left until
                    // LocalNextQuestAt.
                    TimeSpan timeToFinish = hero.LocalNextQuestAt.Get() - DateTime.Now;
                    string healingOrResting;
                    if (hero.IsInjured)
                    {
                        healingOrResting = Game.instance.text.GetText("quest_preparation_healing");
                        statusImage.sprite = healing;
                    }
                    else
                    {
                        healingOrResting = Game.instance.text.GetText("quest_preparation_resting");
                        statusImage.sprite = resting;
                    }
                    statusText.text = string.Format("{0} {1}", healingOrResting, Utils.FormatTimeSpan(timeToFinish));
                }
                else
                {
                    // The first frame after a cooldown ends runs UpdateUI, so the background and
                    // other parts turn back from red, and sets idle. The ready text appears from
                    // the next frame on.
                    if (_isInCooldown)
                    {
                        UpdateUI();

                        if (_skeletonAnim != null)
                        {
                            _skeletonAnim.AnimationName = "idle";
                        }

                        _isInCooldown = false;
                    }
                    else
                    {
                        statusText.text = Game.instance.text.GetText("quest_preparation_ready");
                        statusImage.sprite = ready;

                        if (_skeletonAnim != null)
                        {
                            _idleTimerAnim += Time.deltaTime;
                            // When the idle time passes the rolled interval, idle2 plays once,
                            // AnimComplete is subscribed to return to idle, and a new interval is
                            // rolled.
                            if (_idleTimerAnim > _randomAnimTimerInterval && _skeletonAnim.AnimationName != "idle2")
                            {
                                _skeletonAnim.AnimationName = "idle2";
                                _skeletonAnim.Reset();
                                _skeletonAnim.state.Complete += AnimComplete;
                                _randomAnimTimerInterval = UnityEngine.Random.Range(5, 15);
                                _idleTimerAnim = 0;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Switches back to idle and unsubscribes itself, so each idle2 play gets exactly one
        /// completion callback.
        /// </summary>
        private void AnimComplete(Spine.AnimationState state, int trackIndex, int loopCount)
        {
            _skeletonAnim.AnimationName = "idle";
            _skeletonAnim.Reset();
            state.Complete -= AnimComplete;
        }

        private void OnSelection()
        {
            selected = true;
        }

        /// <summary>
        /// Opens the hero detail view for this card's hero.
        /// </summary>
        private void OnInfo()
        {
            ViewDetail view = Game.instance.views.ViewCreate<ViewDetail>();
            view.hero = hero;
            view.ViewShow();
        }
    }
}
