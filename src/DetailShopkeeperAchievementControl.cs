/*
 * Drives one achievement row in a shopkeeper detail list. It either offers the oldest unclaimed
 * reward of a family or shows live progress towards the family's next level. The row's data is an
 * Info holding the achievement to show and a list of that family's unclaimed achievements.
 * OnUpdateUI picks the branch from that list. OnClaim sends a ClaimReward command and plays a
 * reward effect. OnRewardClaimed then drops the claimed entry from the list and redraws, so
 * repeated claims step through the list one entry at a time.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

namespace Bellanor
{
    public class DetailShopkeeperAchievementControl : SelectableObjectControl
    {
        public Image star1;
        public Image star2;
        public Image star3;
        public Image star4;
        public Image star5;
        public Image background;
        public Sprite enabledStar;
        public Sprite disabledStar;
        public RectTransform rewardPanel;

        public Material saturation;
        public Material completedAchievementMat;
        public Material defaultAchievementMat;

        public TMPro.TextMeshProUGUI achievementName;
        public Slider achievementProgress;
        public TMPro.TextMeshProUGUI achievementProgressText;
        public TMPro.TextMeshProUGUI rewardAmountText;
        public Image rewardTypeIcon;
        public TMPro.TextMeshProUGUI achievementDescription;
        public ButtonController claimButton;

        private ServerCommand _command;

        /// <summary>
        /// Item payload for one row. The unclaimed list is kept by reference, so removing from it
        /// here also changes the list the caller built.
        /// </summary>
        public class Info
        {
            public AchievementData achievementData;
            public List<AchievementData> unclaimedAchievements;

            public Info(AchievementData achievementData, List<AchievementData> unclaimedAchievements)
            {
                this.achievementData = achievementData;
                this.unclaimedAchievements = unclaimedAchievements;
            }
        }

        /// <summary>
        /// Casts data to Info on every read, so data must be an Info whenever this is used.
        /// </summary>
        private AchievementData achievementData
        {
            get
            {
                return (data as Info).achievementData;
            }
        }

        private List<AchievementData> unclaimedRewards
        {
            get
            {
                return (data as Info).unclaimedAchievements;
            }
        }

        /// <summary>
        /// Takes everything before the first ':' in the reward string. Null or empty rewards give
        /// null, which the callers treat as the coin case.
        /// </summary>
        private string GetRewardType(AchievementData d)
        {
            if (d != null && !string.IsNullOrEmpty(d.reward))
            {
                string[] split = d.reward.Split(new char[] { ':' });
                return split[0];
            }
            return null;
        }

        /// <summary>
        /// Splits the reward string on ',' and converts the second piece to a long. Null or empty
        /// rewards give 0.
        /// </summary>
        private long GetRewardAmount(AchievementData d)
        {
            if (d != null && !string.IsNullOrEmpty(d.reward))
            {
                string[] split = d.reward.Split(new char[] { ',' });
                return System.Convert.ToInt64(split[1]);
            }
            return 0;
        }

        /// <summary>
        /// Levels count from 1, and the family list holds level N at index N-1, so index level-2 is
        /// the level just below. For example, a level 3 achievement reads index 1, which is level
        /// 2. Level 1 has no predecessor and gives null, which makes the progress bar start at 0.
        /// </summary>
        private AchievementData GetPreviousAchievement(AchievementData aData)
        {
            if (aData.level > 1)
            {
                return Game.instance.data.AchievementFamilies[aData.family][System.Convert.ToInt32(aData.level - 2)];
            }
            return null;
        }

        protected override void Initialize()
        {
            base.Initialize();
            // Shutdown clears this command, so OnRewardClaimed checks it for null before
            // unsubscribing.
            _command = new ServerCommand();
            claimButton.onClick.AddListener(OnClaim);
        }

        protected override void Shutdown()
        {
            base.Shutdown();
            _command = null;
            claimButton.onClick.RemoveListener(OnClaim);
        }

        string GetName(AchievementData achData)
        {
            return Game.instance.text.GetAchievementsText(achData);
        }

        string GetDescription(AchievementData achData)
        {
            return Game.instance.text.GetAchievementsDescription(achData);
        }

        protected override void OnUpdateUI()
        {
            // The completed branch below hides the reward icon and panel and swaps the material.
            // Resetting them first stops a previous completed state from leaking into the next
            // redraw.
            rewardTypeIcon.gameObject.SetActive(true);
            rewardPanel.gameObject.SetActive(true);
            background.material = defaultAchievementMat;
            // A pending reward takes priority over live progress. The first unclaimed entry is
            // shown until it is claimed.
            if (unclaimedRewards.Count > 0)
            {
                claimButton.gameObject.SetActive(true);
                claimButton.text = Game.instance.text.GetText("claim");

                AchievementData currentAch = unclaimedRewards[0];
                AchievementData previousAch = GetPreviousAchievement(currentAch);

                achievementName.text = Utils.FormatTitle(GetName(currentAch));
                // Stars show the levels already passed. A level 3 reward lights stars 1 and 2.
                ActivateStars(currentAch.level - 1);
                achievementProgress.minValue = previousAch == null ? 0 : previousAch.threshold;
                achievementProgress.maxValue = currentAch.threshold;
                // An unclaimed reward is by definition reached, so the bar is drawn full and the
                // "left" text is blank.
                achievementProgress.value = achievementProgress.maxValue;
                achievementProgressText.text = string.Empty;
                // The localized description is a format string whose first placeholder receives
                // the threshold.
                achievementDescription.text = string.Format(GetDescription(currentAch), string.Format("{0}", Utils.FormatNumber(currentAch.threshold, ',')));

                if (GetRewardType(currentAch) == "gems")
                {
                    rewardTypeIcon.sprite = Game.instance.assets.GetTexture("icon_gem");
                }
                else
                {
                    rewardTypeIcon.sprite = Game.instance.assets.GetTexture("icon_coin");
                }

                rewardAmountText.text = Utils.abreviateNumber(GetRewardAmount(currentAch));
            }
            else if (achievementData != null)
            {
                // No reward is waiting, so show real progress from the user's stat for this
                // family.
                claimButton.gameObject.SetActive(false);
                achievementName.text = Utils.FormatTitle(GetName(achievementData));
                AchievementData previousAchievement = GetPreviousAchievement(achievementData);

                achievementProgress.minValue = previousAchievement == null ? 0 : previousAchievement.threshold;
                achievementProgress.maxValue = achievementData.threshold;

                // Worked example: previous threshold 100, current threshold 500 and stat 320 give
                // a bar from 100 to 500 at 320, with "180 left".
                long val = Game.instance.user.AchievementStats.GetValue(achievementData.family);
                achievementProgress.value = val;

                // Reaching the threshold here means the family has no further level to show. All
                // five stars light up and the reward panel is hidden.
                if (val >= achievementData.threshold)
                {
                    ActivateStars(5);
                    achievementProgressText.text = string.Empty;
                    achievementDescription.text = string.Format("{0}", Game.instance.text.GetText("completed"));
                    background.material = completedAchievementMat;
                    rewardAmountText.text = string.Empty;
                    rewardTypeIcon.gameObject.SetActive(false);
                    rewardPanel.gameObject.SetActive(false);
                }
                else
                {
                    ActivateStars(achievementData.level - 1);
                    achievementProgressText.text = string.Format("{0} {1}", Utils.FormatNumber(achievementProgress.maxValue - val, ','), Game.instance.text.GetText("left"));
                    achievementDescription.text = string.Format(GetDescription(achievementData), Utils.FormatNumber(achievementData.threshold, ','));

                    if (GetRewardType(achievementData) == "gems")
                    {
                        rewardTypeIcon.sprite = Game.instance.assets.GetTexture("icon_gem");
                    }
                    else
                    {
                        rewardTypeIcon.sprite = Game.instance.assets.GetTexture("icon_coin");
                    }

                    rewardAmountText.text = Utils.abreviateNumber(GetRewardAmount(achievementData));
                }
            }
        }

        /// <summary>
        /// Stars whose key is at most the count get the enabled sprite. A count of 0 disables all
        /// five, and any count of 5 or more enables all of them.
        /// </summary>
        private void ActivateStars(long numberToActivate)
        {
            foreach (var item in stars)
            {
                if (item.Key > numberToActivate)
                {
                    item.Value.sprite = disabledStar;
                }
                else
                {
                    item.Value.sprite = enabledStar;
                }
            }
        }

        /// <summary>
        /// Pairs each star image with its 1-based position so ActivateStars can compare positions
        /// against a count.
        /// </summary>
        IEnumerable<KeyValuePair<long, Image>> stars
        {
            get
            {
                yield return new KeyValuePair<long, Image>(1, star1);
                yield return new KeyValuePair<long, Image>(2, star2);
                yield return new KeyValuePair<long, Image>(3, star3);
                yield return new KeyValuePair<long, Image>(4, star4);
                yield return new KeyValuePair<long, Image>(5, star5);
            }
        }

        void OnClaim()
        {
            // Guards against a click when nothing is claimable. The button is normally hidden in
            // that state anyway.
            if (unclaimedRewards.Count > 0)
            {
                // Disabled until the server answers, so one click sends one claim. OnRewardClaimed
                // turns it back on.
                claimButton.interactable = false;
                _command.onServerResponseEvent += OnRewardClaimed;
                _command.Send("command", "ClaimReward", "uid", unclaimedRewards[0].uid);

                // The effect starts from the reward icon's screen position. Gems pass their
                // amount, gold does not, and any other type plays no effect.
                string rewardType = GetRewardType(unclaimedRewards[0]);
                long rewardAmount = GetRewardAmount(unclaimedRewards[0]);
                if (rewardType == "gems")
                {
                    Game.instance.fxManager.GemsFxToGemsTarget((int)rewardAmount, rewardTypeIcon.transform.position, WindowManager.instance.stacksManager.fullscreenStack.baseCanvas.worldCamera);
                }
                else if (rewardType == "gold")
                {
                    Game.instance.fxManager.CoinsFxToCoinsTarget(rewardTypeIcon.transform.position, WindowManager.instance.stacksManager.fullscreenStack.baseCanvas.worldCamera);
                }
            }
        }

        private void OnRewardClaimed()
        {
            // Shutdown may already have nulled the command by the time the response arrives.
            if (_command != null)
            {
                _command.onServerResponseEvent -= OnRewardClaimed;
            }
            // Skipped when the row has lost its data. Otherwise the claimed entry at index 0 is
            // removed and the redraw moves on to the next unclaimed reward or to live progress.
            if (data != null)
            {
                claimButton.interactable = true;
                unclaimedRewards.RemoveAt(0);
                UpdateUI();
            }
        }

    }
}
