using UnityEngine;
using UnityEngine.UI;
using System;

namespace Bellanor
{
    /// <summary>
    /// Control for displaying the result of a quester that came back from their quest.
    /// </summary>
    public class QuesterResultControl : ObjectControl
    {
        /// <summary>
        /// Info object holding all required data for the control.
        /// </summary>
        public class QuesterResultInfo
        {
            /// <summary>
            /// Data about the quest result.
            /// </summary>
            public HeroStatus status;
            /// <summary>
            /// Hero (Customer data) that went on the quest.
            /// </summary>
            public Customer hero;
            /// <summary>
            /// States if the hero was the leader in a story quest.
            /// </summary>
            public bool isStoryLeader;
            /// <summary>
            /// States if the story quest was a success (only for storylines).
            /// </summary>
            public bool isStorySuccess;
            /// <summary>
            /// States if the result if from an adventure.
            /// </summary>
            public bool isAdventure;
            /// <summary>
            /// Toogle event called when loot is claimed.
            /// </summary>
            public Action<string> onToggle;

            public QuesterResultInfo(HeroStatus status, Customer hero, bool isStoryLeader, bool isStorySuccess, bool isAdventure, Action<string> onToggle)
            {
                this.status = status;
                this.hero = hero;
                this.isStoryLeader = isStoryLeader;
                this.isStorySuccess = isStorySuccess;
                this.isAdventure = isAdventure;
                this.onToggle = onToggle;
            }
        }

        /// <summary>
        /// Root gameobject that holds the hero body.
        /// </summary>
        public Transform root;
        /// <summary>
        /// Hero root body gameobject.
        /// </summary>
        public Transform heroBody;
        /// <summary>
        /// Reference asset to the hero body.
        /// </summary>
        private LoadingReference _heroBodyRef;

        /// <summary>
        /// Animation tweener for the xp gain.
        /// </summary>
        public SliderTweener xpTweener
        {
            get;
            set;
        }
        /// <summary>
        /// Animation component for the base animations.
        /// </summary>
        public Animation anim;
        /// <summary>
        /// PopIn animation clip.
        /// </summary>
        public AnimationClip popIn;
        /// <summary>
        /// Reward popIn animation clip.
        /// </summary>
        public AnimationClip rewardPopIn;
        /// <summary>
        /// Story popIn animation clip.
        /// </summary>
        public AnimationClip storyPopIn;
        /// <summary>
        /// Info popIn animation clip.
        /// </summary>
        public AnimationClip infoPopIn;

        /// <summary>
        /// Containing gameobject for hero skeleton animations.
        /// </summary>
        public SkeletonAnimation skeletonAnim
        {
            get;
            set;
        }
        /// <summary>
        /// Location of the levelUp fx.
        /// </summary>
        public Transform levelUpFxLocation;
        /// <summary>
        /// Levelup fx prefab.
        /// </summary>
        public ParticleSystem levelUpFx;
        /// <summary>
        /// Animation that played before the level up animation.
        /// </summary>
        private string _prevAnim;
        /// <summary>
        /// Called when the animation completes.
        /// </summary>
        private Action _onAnimComplete;

        /// <summary>
        /// Status of the quest result the hero came back from.
        /// </summary>
        public HeroStatus status
        {
            get
            {
                return (data as QuesterResultInfo).status;
            }
        }
        /// <summary>
        /// Customer hero data.
        /// </summary>
        public Customer hero
        {
            get
            {
                return (data as QuesterResultInfo).hero;
            }
        }
        /// <summary>
        /// States if the hero was the leader in a story quest.
        /// </summary>
        public bool isStoryLeader
        {
            get
            {
                return (data as QuesterResultInfo).isStoryLeader;
            }
        }
        /// <summary>
        /// States if the story quest was a success (only for storylines).
        /// </summary>
        public bool isStorySuccess
        {
            get
            {
                return (data as QuesterResultInfo).isStorySuccess;
            }
        }
        /// <summary>
        /// States if the result if from an adventure.
        /// </summary>
        public bool isAdventure
        {
            get
            {
                return (data as QuesterResultInfo).isAdventure;
            }
        }
        /// <summary>
        /// States if xp gain has finished.
        /// </summary>
        public bool hasFinishedXpGain
        {
            get;
            set;
        }
        public bool skipAllAnims
        {
            get;
            set;
        }
        /// <summary>
        /// States if toggle should be locked.
        /// </summary>
        public bool lockRewardToggle
        {
            get;
            set;
        }
        /// <summary>
        /// States if reward can be claimed.
        /// </summary>
        private bool canUpdateLoot
        {
            get
            {
                return !lockRewardToggle && isAdventure && status.alive;
            }
        }
        /// <summary>
        /// States if hero detail control can be opened.
        /// </summary>
        public bool canOpenDetailControl
        {
            get;
            set;
        }
        /// <summary>
        /// Button that triggers the hero details.
        /// </summary>
        public Button heroSelectionButton;
        /// <summary>
        /// CatainerControl for the loot information.
        /// </summary>
        public RectTransform rewardContent;
        /// <summary>
        /// Loot image component.
        /// </summary>
        public ImageLoader rewardImage;
        /// <summary>
        /// ItemControl prefab.
        /// </summary>
        public ItemControl itemControlPrefab;
        /// <summary>
        /// ItemControl component.
        /// </summary>
        private ItemControl itemControl;
        /// <summary>
        /// Containing reward text component.
        /// </summary>
        public TMPro.TextMeshPro rewardText;
        /// <summary>
        /// Text image of the loot button component.
        /// </summary>
        public Image rewardLoot;
        /// <summary>
        /// Text image of the trash button component.
        /// </summary>
        public Image rewardTrash;
        /// <summary>
        /// Reward button controller component.
        /// </summary>
        public ButtonToggleController rewardToggle;
        /// <summary>
        /// Container panel for hero level and xp components.
        /// </summary>
        public RectTransform heroPanel;
        /// <summary>
        /// Container panel for xp text amount.
        /// </summary>
        public TMPro.TextMeshProUGUI xpText;
        /// <summary>
        /// Container panel for hero status and loot gains.
        /// </summary>
        public RectTransform statusPanel;
        /// <summary>
        /// Container panel for time return details.
        /// </summary>
        public RectTransform timePanel;
        /// <summary>
        /// Container panel for broken items.
        /// </summary>
        public RectTransform brokenItemsPanel;
        /// <summary>
        /// Amount of broken items component.
        /// </summary>
        public TMPro.TextMeshProUGUI brokenAmountText;
        /// <summary>
        /// Injured status icon component.
        /// </summary>
        public Image statusInjuredImage;
        /// <summary>
        /// Resting status icon component.
        /// </summary>
        public Image statusRestingImage;
        /// <summary>
        /// Text component of the return timer component.
        /// </summary>
        public TMPro.TextMeshProUGUI statusTimerText;
        /// <summary>
        /// XP slider component.
        /// </summary>
        public Slider xpSlider;
        /// <summary>
        /// Sprite image of the xp fill.
        /// </summary>
        public Image xpSliderFill;
        /// <summary>
        /// Sprite image of the xp fill cap.
        /// </summary>
        public Sprite xpSliderFillCap;
        /// <summary>
        /// Text component of the xp cap (normally used for "Max Level"/"Cap Reached").
        /// </summary>
        public TMPro.TextMeshProUGUI xpCapText;
        /// <summary>
        /// Text component of the hero level.
        /// </summary>
        public TMPro.TextMeshProUGUI heroLevel;
        /// <summary>
        /// Hero shadow image component.
        /// </summary>
        public Image heroShadow;
        /// <summary>
        /// Normal shadow sprite.
        /// </summary>
        public Sprite shadowNormal;
        /// <summary>
        /// Injured shadow sprite.
        /// </summary>
        public Sprite shadowInjured;
        /// <summary>
        /// Container panel for story quests results.
        /// </summary>
        public RectTransform storyPanel;
        /// <summary>
        /// Text component for story failures and successes.
        /// </summary>
        public TMPro.TextMeshProUGUI storyText;
        /// <summary>
        /// Holds the state machine.
        /// </summary>
        private QuesterResultMachine _machine;

        /// <summary>
        /// Returns the quester result state machine.
        /// </summary>
        public QuesterResultMachine machine
        {
            get
            {
                if (_machine == null)
                {
                    _machine = new QuesterResultMachine("QuesterResultMachine", this);
                }
                return _machine;
            }
        }

        /// <summary>
        /// Awake this instance.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            _heroBodyRef = new LoadingReference();
            _heroBodyRef.OnAsyncResult += OnBodyLoad;
        }
        /// <summary>
        /// Start this instance and register updates into the scheduler.
        /// </summary>
        protected override void Start()
        {
            base.Start();

            Game.instance.gameScheduler.RegisterUpdate(UpdateFsm, Scheduler.Priority.Fsm);

            heroSelectionButton.onClick.AddListener(OnHeroSelect);
            hero.callbackContext.onChanges += OnHeroChange;

            heroPanel.gameObject.SetActive(false);
        }
        /// <summary>
        /// Raises the destroy event.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();

            heroSelectionButton.onClick.RemoveListener(OnHeroSelect);
            hero.callbackContext.onChanges -= OnHeroChange;

            _heroBodyRef.OnAsyncResult -= OnBodyLoad;
            _heroBodyRef.Unload();

            if(_xpTweenerSound != null)
            {
                _xpTweenerSound.ActingVariation.Stop(false);
            }
            Game.instance.gameScheduler.UnregisterUpdate(UpdateFsm);
        }
        /// <summary>
        /// Updates the result FSM.
        /// </summary>
        private void UpdateFsm()
        {
            if (machine.started)
            {
                machine.Update();
            }
        }
        /// <summary>
        /// Called when the toggle button is clicked.
        /// </summary>
        public void OnRewardToggled()
        {
            if(canUpdateLoot)
            {
                Utils.Fire((data as QuesterResultInfo).onToggle, hero.Uid);
            }
        }
        /// <summary>
        /// Updates the UI reward toggle visuals and states.
        /// </summary>
        public void UpdateRewardUI()
        {
            if(canUpdateLoot)
            {
                rewardTrash.gameObject.SetActive(!rewardToggle.isToggled);
                rewardLoot.gameObject.SetActive(rewardToggle.isToggled);
            }
        }
        /// <summary>
        /// Called when the hero (User Data) changes.
        /// </summary>
        /// <param name="sender">Object sending the event.</param>
        /// <param name="e">Parameters of the changes.</param>
        private void OnHeroChange(object sender, CallbackArgs e)
        {
            if(hero.IsReady)
            {
                statusTimerText.gameObject.SetActive(false);
                heroShadow.sprite = shadowNormal;
                heroShadow.color = new Color(1f, 1f, 1f, 0.75f);
            }
            if(!hero.HasBrokenItems)
            {
                brokenItemsPanel.gameObject.SetActive(false);
            }
            FistPump();
        }
        /// <summary>
        /// Updates the UI.
        /// </summary>
        protected override void OnUpdateUI()
        {
            xpSlider.minValue = 0;
            // With no level gained, the bar is measured against the current level's threshold.
            // After a level-up it starts against the old level's threshold, so the first tween
            // fills the old level before the later levels are shown.
            if (hero.Level == hero.oldLevel)
            {
                xpSlider.maxValue = (float)hero.nextLevelXp;
                xpSlider.value = (float)hero.oldXp;
            }
            else
            {
                xpSlider.maxValue = (float)hero.oldNextLevelXp;
                xpSlider.value = (float)hero.oldXp;
            }
            // Only oldXp is reset here, after it has set the bar's start value. oldLevel is left
            // alone, because the level-up tween counts it up to Level.
            hero.oldXp = 0;
            heroLevel.text = hero.oldLevel.ToString();
            // The tweener starts from the bar's current value, so it must be created after the
            // min, max and value above are set.
            xpTweener = new SliderTweener(xpSlider, xpSlider.value);

            storyPanel.gameObject.SetActive(false);
            rewardContent.gameObject.SetActive(false);
            // Story outcomes take the place of loot: a story leader never shows the reward panel,
            // even when the status holds loot.
            if (isStoryLeader && isStorySuccess)
            {
                // A story leader on a success gets the dialog for the current story step, shown
                // two digits wide, so step 3 reads as the hero uid followed by "03_success".
                storyPanel.gameObject.SetActive(true);
                storyText.text = Game.instance.data.GetDialog(string.Format("{0}{1,2:00}_success", hero.Uid, hero.Story.value));
            }
            else if (isStoryLeader && !isStorySuccess)
            {
                storyPanel.gameObject.SetActive(true);
                // A failure looks up the step after the current one: with a story value of 3 the
                // key is the hero uid followed by "04_failure".
                storyText.text = Game.instance.data.GetDialog(string.Format("{0}{1,2:00}_failure", hero.Uid, hero.Story.value+1));
            }
            // loot
            else if (status.alive && status.loot.Count > 0)
            {
                rewardContent.gameObject.SetActive(true);
                // Only the first loot entry is shown and animated. Any further entries are ignored
                // by this control.
                QuestReward reward = status.loot[0];
                if (reward.type == "item")
                {
                    itemControl = Control.Clone<ItemControl>(itemControlPrefab);
                    itemControl.SetParent(rewardImage.GetComponent<RectTransform>());
                    itemControl.quality = (int)reward.rewardQuality;
                    itemControl.fxSize = ItemControl.FxSize.Small;
                    itemControl.data = Game.instance.data.FindItem(reward.rewardUid);
                    // The item control draws the icon itself, so the loader's own image is hidden
                    // to avoid showing two icons.
                    rewardImage.GetComponent<Image>().enabled = false;
                    // A single item shows no count, so the text stays empty instead of showing
                    // "x1".
                    if (reward.amount > 1)
                    {
                        rewardText.text = string.Format("x{0}", reward.amount.ToString());
                    }
                    else
                    {
                        rewardText.text = string.Empty;
                    }
                }
                else if (reward.type == "gold")
                {
                    rewardContent.gameObject.SetActive(true);
                    rewardImage.LoadAsync("icon_coin");
                    rewardText.text = string.Format("x{0}", reward.amount.abreviateNumber(1));
                }
            }
            brokenAmountText.text = status.GetBrokenItemsAmount().ToString();
            brokenItemsPanel.gameObject.SetActive(hero.HasBrokenItems);
            xpText.text = string.Format("{0} xp", status.xp.abreviateNumber(1));
            xpText.gameObject.SetActive(status.xp > 0);
            // The remaining time is negative once the return time has passed. Update hides the
            // time panel at that point.
            TimeSpan diff = hero.LocalNextQuestAt.Get() - DateTime.Now;
            statusInjuredImage.gameObject.SetActive(!status.alive);
            statusRestingImage.gameObject.SetActive(status.alive);
            statusTimerText.text = diff.FormatTimeSpan();

            _heroBodyRef.LoadAsync(hero.data.miniAsset + "Card", typeof(GameObject));

            // When the hero is at max level and gained none this time, the bar is shown full on a
            // 0..1 scale with the cap sprite. The XP values above are replaced.
            if(hero.oldLevel == hero.Level && hero.maxLevel == hero.Level)
            {
                // A hero with an unlock is shown as capped rather than at max level.
                if(hero.unlock != null)
                {
                    xpCapText.text = Game.instance.text.GetText("capped_level");
                }
                else
                {
                    xpCapText.text = Game.instance.text.GetText("max_level");
                }
                xpSliderFill.sprite = xpSliderFillCap;
                xpSlider.minValue = 0f;
                xpSlider.maxValue = 1f;
                xpSlider.value = 1f;
            }
        }
        /// <summary>
        /// Called when hero body is loaded.
        /// </summary>
        /// <param name="result">Results of the load operation.</param>
        private void OnBodyLoad(LoadResult result)
        {
            if(result == LoadResult.Success)
            {
                // The card body is placed under root without keeping its world position. Its
                // skeleton starts walking until a state changes the animation.
                GameObject go = _heroBodyRef.Instanciate<GameObject>();
                if (go != null)
                {
                    skeletonAnim = go.GetComponentInChildren<SkeletonAnimation>();
                    if (skeletonAnim != null)
                    {
                        skeletonAnim.AnimationName = "walking";
                    }
                    go.transform.SetParent(root.transform, false);
                }
            }
        }
        /// <summary>
        /// Plays coin particles animation for gold rewards.
        /// </summary>
        public void SpawnParticles()
        {
            if (status.loot.Count > 0)
            {
                // On adventures the particles play only when the loot was kept with the toggle.
                // For any other result they always play.
                if (rewardToggle.isToggled || !isAdventure)
                {
                    string type = status.loot[0].type;
                    if (type == "gold")
                    {
                        Game.instance.fxManager.CoinsFxToCoinsTarget(heroPanel.transform.position, WindowManager.instance.stacksManager.currentCamera);
                    }
                    else if (type == "gems")
                    {
                        // Gem particles also need a successful story. Gems on a failed or
                        // non-story result play no effect.
                        if(isStorySuccess)
                        {
                            Game.instance.fxManager.GemsFxToGemsTarget((int)status.loot[0].amount, heroPanel.transform.position, WindowManager.instance.stacksManager.currentCamera);
                        }
                    }
                    else if(type == "item")
                    {
                        var item = Game.instance.user.FindInventoryItemByUid(status.loot[0].rewardUid);
                        // The sprite comes from the item control made in OnUpdateUI: a story
                        // leader's reward isn't shown there, so it flies nowhere.
                        if (item != null && itemControl != null)
                        {
                            if(item.itemData.type == "si")
                            {
                                Game.instance.fxManager.StoreSI(item, itemControl.itemSpriteImage.GetTargetSprite(), heroPanel, status.loot[0].amount);
                            }else
                            {
                                Game.instance.fxManager.StoreItem(item.Uid, heroPanel, itemControl.itemSpriteImage.GetTargetSprite());
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// These two are static, so every result control shares one XP sound. The counter keeps it
        /// playing until the last tween has stopped.
        /// </summary>
        private static PlaySoundResult _xpTweenerSound;
        private static int _tweenSoundRef = 0;
       
        /// <summary>
        /// Tweens the XP bar to the passed value.
        /// </summary>
        /// <param name="duration">Duration of the tweener.</param>
        public void TweenXp(float duration, Action onLevelUp)
        {
            // With zero XP the bar is left where it is and onLevelUp is never fired. The XP state
            // then ends without a level-up.
            if(status.xp > 0)
            {
                if (hero.oldLevel == hero.Level)
                {
                    if(hero.maxLevel == hero.Level)
                    {
                        xpSliderFill.sprite = xpSliderFillCap;
                        xpCapText.text = Game.instance.text.GetText("max_level");
                        xpSlider.minValue = 0f;
                        xpSlider.maxValue = 1f;
                        xpSlider.value = 1f;
                    }
                    else
                    {
                        TweenToCurrentXp(duration);
                    }
                }
                else
                {
                    // Each level-up fills the bar to its current maximum first. The tween's
                    // completion then sets up the next level.
                    TweenXpTo(duration, xpSlider.maxValue, onLevelUp);
                }
            }
        }
        /// <summary>
        /// Tweens XP bar to next level.
        /// </summary>
        /// <param name="duration">Duration of the tweener.</param>
        /// <param name="tweenTo">Cap value to tween to.</param>
        private void TweenXpTo(float duration, double tweenTo, Action onLevelUp)
        {
            xpTweener.TweenTo(tweenTo, duration, TweenerEasing.Linear,
                () =>
                {
                    // The tween may finish after the control is destroyed. Changing the hero or
                    // the UI then would touch objects that are gone.
                    if (IsDestroyed() || this.gameObject == null)
                    {
                        return;
                    }
                    // oldLevel goes up once per completed fill. The XP state keeps tweening
                    // through the level-up state until oldLevel reaches Level.
                    hero.oldLevel++;
                    heroLevel.text = hero.oldLevel.ToString();
                    if(hero.oldLevel == hero.Level && hero.maxLevel == hero.Level)
                    {
                        xpSliderFill.sprite = xpSliderFillCap;
                        xpCapText.text = Game.instance.text.GetText("max_level");
                        xpSlider.minValue = 0f;
                        xpSlider.maxValue = 1f;
                        xpSlider.value = 1f;
                    }
                    else
                    {
                        // Once the real level is reached the bar is scaled to the next level's
                        // threshold. For a level in between it uses 0..1, so the next tween to
                        // maxValue fills it completely.
                        xpSlider.maxValue = hero.Level == hero.oldLevel ? (float)hero.nextLevelXp : 1f;
                        xpSlider.value = 0;
                        xpTweener.Current = 0;
                        Utils.Fire(onLevelUp);
                    }
                });
        }
        /// <summary>
        /// Tweens to the exact current XP value in the hero data.
        /// </summary>
        /// <param name="duration">Duration of the tweener.</param>
        private void TweenToCurrentXp(float duration)
        {
            xpTweener.TweenTo((long)hero.Xp, duration, TweenerEasing.Linear, null);
        }
        /// <summary>
        /// Hero have successfully completed a quest.
        /// </summary>
        public void FistPump()
        {
            if (skeletonAnim != null)
            {
                skeletonAnim.AnimationName = "fistpump";
                // The cast will throw if IsInjured is not a bool.
                if ((bool)hero.IsInjured)
                {
                    // After the fist pump finishes, the handler swaps to the injured or idle loop
                    // and unsubscribes itself.
                    skeletonAnim.state.Complete += OnAnimInjured;
                }
                else
                {
                    skeletonAnim.state.Complete += OnAnimIdle;
                }
            }
        }
        /// <summary>
        /// Plays the fistpump animation, then returns to idle.
        /// </summary>
        public void IdleHero()
        {
            if (skeletonAnim != null)
            {
                skeletonAnim.AnimationName = "fistpump";
                // Reset restarts the fist pump from its first frame even if it was already
                // playing.
                skeletonAnim.Reset();
                skeletonAnim.state.Complete += OnAnimIdle;
            }
        }
        /// <summary>
        /// Sets the injured animation.
        /// </summary>
        public void InjuredHero()
        {
            if (skeletonAnim != null)
            {
                skeletonAnim.AnimationName = "injured";
            }
        }
        /// <summary>
        /// Called when the AnimIdle is completed.
        /// </summary>
        /// <param name="state">State of the animation spine.</param>
        /// <param name="trackIndex">Index of the spine track.</param>
        /// <param name="loopCount">Currents loops into the completed animation.</param>
        public void OnAnimIdle(Spine.AnimationState state, int trackIndex, int loopCount)
        {
            if (skeletonAnim != null)
            {
                skeletonAnim.state.Complete -= OnAnimIdle;
                skeletonAnim.AnimationName = "idle";
            }
        }
        /// <summary>
        /// Called when the animation is completed, switching to the injured animation.
        /// </summary>
        /// <param name="state">State of the animation spine.</param>
        /// <param name="trackIndex">Index of the spine track.</param>
        /// <param name="loopCount">Currents loops into the completed animation.</param>
        public void OnAnimInjured(Spine.AnimationState state, int trackIndex, int loopCount)
        {
            if (skeletonAnim != null)
            {
                skeletonAnim.state.Complete -= OnAnimInjured;
                skeletonAnim.AnimationName = "injured";
            }
        }
        /// <summary>
        /// Plays the hero level up animation.
        /// </summary>
        /// <param name="onComplete">Called when the animation is completed.</param>
        public void LevelUpHero(Action onComplete)
        {
            // The effect is spawned even with no skeleton. In that case onComplete fires at once.
            ParticleSystem go = Instantiate(levelUpFx) as ParticleSystem;
            go.transform.SetParent(levelUpFxLocation, false);
            if (skeletonAnim != null)
            {
                _onAnimComplete = onComplete;
                // The current animation is stored so that the loop running before the level-up
                // comes back once it ends.
                _prevAnim = skeletonAnim.AnimationName;
                skeletonAnim.AnimationName = "levelup";
                skeletonAnim.Reset();
                skeletonAnim.state.Complete += OnSkeletonAnimComplete;
            }
            else
            {
                Utils.Fire(onComplete);
            }
        }
        /// <summary>
        /// Called when the skeleton animation finishes playing.
        /// </summary>
        /// <param name="state">State of the animation spine.</param>
        /// <param name="trackIndex">Index of the spine track.</param>
        /// <param name="loopCount">Currents loops into the completed animation.</param>
        private void OnSkeletonAnimComplete(Spine.AnimationState state, int trackIndex, int loopCount)
        {
            skeletonAnim.state.Complete -= OnSkeletonAnimComplete;
            skeletonAnim.AnimationName = _prevAnim;
            skeletonAnim.Reset();
            // The level-up state's callback is fired last, after the animation is restored, so the
            // next XP tween sees the restored pose.
            Utils.Fire(_onAnimComplete);
        }
        /// <summary>
        /// Sets the xp tweener sound.
        /// </summary>
        public void StartTweenSound()
        {
            // Only the first user starts the sound. Later users just raise the count.
            if(_tweenSoundRef == 0)
            {
                _xpTweenerSound = Game.instance.soundManager.PlaySound(eSoundId.eSFX_HeroXpTweener, null, eSoundId.eInvalidSoundId);
            }
            _tweenSoundRef++;
        }
        /// <summary>
        /// Called when hero detail button is clicked.
        /// </summary>
        public void OnHeroSelect()
        {
            // Details open only after the XP gain has finished, so the view does not open while
            // the hero's level is still being counted up.
            if (hasFinishedXpGain && canOpenDetailControl && Game.instance.user.CanViewHeroes())
            {
                Game.instance.soundManager.PlaySound(eSoundId.eSFX_MenuOpen);
                ViewDetail control = Game.instance.views.ViewCreate<ViewDetail>();
                control.hero = hero;
                control.ViewShow();
            }
        }
        /// <summary>
        /// Resets the xp tweener sound.
        /// </summary>
        public void StopTweenSound()
        {
            // Calls must pair with StartTweenSound. An extra stop drives the count below zero, and
            // the sound would not stop when it should.
            _tweenSoundRef--;
            if (_tweenSoundRef == 0 && _xpTweenerSound != null)
            {
                _xpTweenerSound.ActingVariation.Stop(false);
                _xpTweenerSound = null;
            }
        }
        /// <summary>
        /// Update this instance.
        /// </summary>
        void Update()
        {
            TimeSpan diff = hero.LocalNextQuestAt.Get() - DateTime.Now;
            statusInjuredImage.gameObject.SetActive(!status.alive);
            statusRestingImage.gameObject.SetActive(status.alive);
            statusTimerText.text = diff.FormatTimeSpan();
            // The timer text is still refreshed every frame. Only the panel is hidden once the
            // return time has passed.
            if (diff.TotalSeconds <= 0)
            {
                timePanel.gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// State that waits for the go to return.
    /// </summary>
    public class QuesterResultWaitForReturn : QuesterResultState
    {
        /// <summary>
        /// Update this instance.
        /// </summary>
        protected override State.Result Update()
        {
            if (Machine.transitionToReturn)
            {
                return State.Result.TransitionTo<QuesterResultReturn>();
            }
            return State.Result.Continue;
        }
    }/// <summary>
    /// State that plays the return animation if the hero.
    /// </summary>
    public class QuesterResultReturn : QuesterResultState
    {
        /// <summary>
        /// Transitions in.
        /// </summary>
        /// <param name="previous">Previous state.</param>
		protected override void TransitionIn(State previous)
        {
            base.TransitionIn(previous);

            Machine.Context.heroPanel.gameObject.SetActive(true);
            Machine.anim[Machine.Context.popIn.name].speed = Machine.animationSpeed;
            Machine.anim.Play(Machine.Context.popIn.name, PlayMode.StopAll);
            if(Machine.Context.skipAllAnims)
            {
                // Jumping to the clip's length ends the pop-in at once, so the next Update sees
                // the animation stopped and moves on.
                Machine.anim[Machine.Context.popIn.name].time = Machine.anim[Machine.Context.popIn.name].length;
            }
        }
        /// <summary>
        /// Update this instance.
        /// </summary>
        protected override State.Result Update()
        {
          
            if (Machine.anim.isPlaying)
            {
                return State.Result.Continue;
            }
            return State.Result.TransitionTo<QuesterResultStatus>();
        }
    }





    /// <summary>
    /// State that plays the status animation.
    /// </summary>
    public class QuesterResultStatus : QuesterResultState
    {
        /// <summary>
        /// Transitions in.
        /// </summary>
        /// <param name="previous">Previous state.</param>
		protected override void TransitionIn(State previous)
        {
            base.TransitionIn(previous);

            Machine.Context.anim[Machine.Context.rewardPopIn.name].speed = Machine.animationSpeed;
            Machine.Context.anim.Play(Machine.Context.rewardPopIn.name, PlayMode.StopAll);
            if (Machine.Context.skipAllAnims)
            {
                // The skip jumps the info clip's time, not the reward clip that was just played.
                Machine.Context.anim[Machine.Context.infoPopIn.name].time = Machine.Context.anim[Machine.Context.infoPopIn.name].length;
            }
            if (Machine.Context.status.alive)
            {
                Machine.Context.IdleHero();
                Machine.Context.heroShadow.sprite = Machine.Context.shadowNormal;
            }
            else
            {
                Machine.Context.InjuredHero();
                Machine.Context.heroShadow.sprite = Machine.Context.shadowInjured;
                Machine.Context.heroShadow.color = Color.white;
            }
        }
        /// <summary>
        /// Update this instance.
        /// </summary>
        protected override State.Result Update()
        {
            if (Machine.Context.anim.isPlaying)
            {
                return State.Result.Continue;
            }
            return State.Result.TransitionTo<QuesterResultInfo>();
        }
    }
    /// <summary>
    /// State that plays the info animation.
    /// </summary>
    public class QuesterResultInfo : QuesterResultState
    {
        /// <summary>
        /// Transitions in.
        /// </summary>
        /// <param name="previous">Previous state.</param>
		protected override void TransitionIn(State previous)
        {
            base.TransitionIn(previous);

            Machine.Context.anim[Machine.Context.infoPopIn.name].speed = Machine.animationSpeed;
            Machine.Context.anim.Play(Machine.Context.infoPopIn.name, PlayMode.StopAll);
            if (Machine.Context.skipAllAnims)
            {
                // The skip jumps the reward clip's time, not the info clip that was just played.
                Machine.Context.anim[Machine.Context.rewardPopIn.name].time = Machine.Context.anim[Machine.Context.rewardPopIn.name].length;
            }
        }
        /// <summary>
        /// Update this instance.
        /// </summary>
        protected override State.Result Update()
        {
            if (Machine.Context.anim.isPlaying)
            {
                return State.Result.Continue;
            }
            return State.Result.TransitionTo<QuesterResultWaitForXp>();
        }
    }
    /// <summary>
    /// State that waits to tween into xp gain.
    /// </summary>
    public class QuesterResultWaitForXp : QuesterResultState
    {
        /// <summary>
        /// Update this instance.
        /// </summary>
        protected override State.Result Update()
        {
            if(Machine.transitionToXp)
            {
                return State.Result.TransitionTo<QuesterResultXp>();
            }
            return State.Result.Continue;
        }
    }
    /// <summary>
    /// State that tweens the XP bar.
    /// </summary>
    public class QuesterResultXp : QuesterResultState
    {
        /// <summary>
        /// States if level up happened, prompting a level up state.
        /// </summary>
        private bool _levelUp;
        /// <summary>
        /// Transitions in.
        /// </summary>
        /// <param name="previous">Previous state.</param>
		protected override void TransitionIn(State previous)
        {
            base.TransitionIn(previous);

            Machine.Context.StartTweenSound();
            // The tween lasts 0.2 seconds divided by the animation speed. A speed of 2 gives 0.1
            // seconds for each fill.
            Machine.Context.TweenXp(.2f / Machine.animationSpeed, () => {_levelUp = true;});
        }
        /// <summary>
        /// Update this instance.
        /// </summary>
        protected override State.Result Update()
        {
            // Waits until the tween stops before choosing a state. A level-up goes back through
            // this state for the next fill, so hasFinishedXpGain is set only after the last one.
            if(!Machine.Context.xpTweener.IsTweening)
            {
                if(_levelUp)
                {
                    return State.Result.TransitionTo<QuesterResultLevelUp>();
                }
                Machine.Context.hasFinishedXpGain = true;
                return State.Result.TransitionTo<QuesterResultIdle>();
            }
            return State.Result.Continue;
        }
        /// <summary>
        /// Transitions out.
        /// </summary>
        /// <param name="next">Next state.</param>
		protected override void TransitionOut(State next)
        {
            base.TransitionOut(next);
            // Leaving for a level-up also stops the sound, and coming back starts it again through
            // the shared counter.
            Machine.Context.StopTweenSound();
        }
    }
    /// <summary>
    /// State that plays the hero level up animation if leveled up.
    /// </summary>
    public class QuesterResultLevelUp : QuesterResultState
    {
        /// <summary>
        /// States if the animation finished playing.
        /// </summary>
        private bool _animFinished;
        /// <summary>
        /// Transitions in.
        /// </summary>
        /// <param name="previous">Previous state.</param>
		protected override void TransitionIn(State previous)
        {
            base.TransitionIn(previous);
            Machine.Context.LevelUpHero(() => {_animFinished = true;});
        }
        /// <summary>
        /// Update this instance.
        /// </summary>
        protected override State.Result Update()
        {
            if(_animFinished)
            {
                return State.Result.TransitionTo<QuesterResultXp>();
            }
            return State.Result.Continue;
        }
    }
    /// <summary>
    /// State that waits for information before ending the presentation.
    /// </summary>
    public class QuesterResultIdle : QuesterResultState
    {
        /// <summary>
        /// Update this instance.
        /// </summary>
        protected override Result Update()
        {
            return State.Result.Continue;
        }
    }
    /// <summary>
    /// Base class for quest result states.
    /// </summary>
    public class QuesterResultState : State
    {
        /// <summary>
        /// Gets the machine.
        /// </summary>
        public new QuesterResultMachine Machine
        {
            get
            {
                return _Machine as QuesterResultMachine;
            }
        }
    }
    /// <summary>
    /// Base class for the quest result state machine.
    /// </summary>
    public class QuesterResultMachine : Machine
    {
        /// <summary>
        /// Context that holds all quest result data.
        /// </summary>
        private QuesterResultControl _questerControl;
        /// <summary>
        /// Gets the animation speed.
        /// </summary>
        public float animationSpeed
        {
            get
            {
                return QuestResultMachine.ANIMATION_SPEED;
            }
        }
        /// <summary>
        /// Gets the animation component.
        /// </summary>
        public Animation anim
        {
            get
            {
                return _questerControl.anim;
            }
        }
        /// <summary>
        /// States if transition routine should be forced.
        /// </summary>
        public bool transitionToReturn;
        /// <summary>
        /// Set from outside to move from waiting into the XP tween.
        /// </summary>
        public bool transitionToXp;
        /// <summary>
        /// Gets the quester control component.
        /// </summary>
        public QuesterResultControl Context
        {
            get
            {
                return _questerControl;
            }
        }
        /// <summary>
        /// Constructor that initializes a new instance of the Result state machine class.
        /// </summary>
        /// <param name="name">Name of the machine.</param>
        /// <param name="questerControl">Component containing the quest result data.</param>
        public QuesterResultMachine(string name, QuesterResultControl questerControl) : base(name)
        {
            _questerControl = questerControl;
            // The machine begins in the wait-for-return state. It only moves on once
            // transitionToReturn is set from outside.
            this.TransitionTo<QuesterResultWaitForReturn>();
        }
    }
}
