/*
 * Renders one achievement card from a CardInfo and lets the player claim rewards through a server
 * command. OnUpdateUI picks a layout: if the family has unclaimed rewards, the first one is shown
 * as fully earned with a claim button; otherwise the card shows progress toward its achievement,
 * or a completed state. OnClaim requests the first unclaimed entry, and OnRewardClaimed removes it
 * from the CardInfo's list and redraws, so repeated claims walk that list one entry at a time.
 * Initialize must run before any claim, since it creates the command and hooks the button.
 */
using Opencoding.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
	public class AchievementCardControl : CardControl
	{
		public Image star1, star2, star3, star4, star5;
		public Image cardBack;
		public Image rewardPanel;
		public Sprite enabledStar, disabledStar;
		public Sprite normalCard, greenCard;
		public Material saturation;
		public TextMeshProUGUI achievementName;
		public Slider achievementProgress;
		public TextMeshProUGUI achievementProgressText;
		public TextMeshProUGUI rewardText, gemsReward;
		public Image gemsIcon;
		public TextMeshProUGUI achievementDescription;
		public Button claimButton;
		public Image claimBackground;
		public TextMeshProUGUI claimText;

		private ServerCommand _command;

		/// <summary>
		/// Both accessors cast the base data to CardInfo, so data must be a CardInfo or these throw
		/// a NullReferenceException.
		/// </summary>
		private AchievementData achievementData
		{
			get { return (data as CardInfo).achievementData; }
		}

		private System.Collections.Generic.List<AchievementData> unclaimedRewards
		{
			get { return (data as CardInfo).unclaimedAchievements; }
		}

		/// <summary>
		/// Pairs the achievement to display with its family's unclaimed achievements; the list is
		/// kept by reference, so entries removed through the card leave the list it was built with.
		/// </summary>
		public class CardInfo
		{
			public AchievementData achievementData;
			public System.Collections.Generic.List<AchievementData> unclaimedAchievements;

			public CardInfo(AchievementData achievementData, System.Collections.Generic.List<AchievementData> unclaimedAchievements)
			{
				this.achievementData = achievementData;
				this.unclaimedAchievements = unclaimedAchievements;
			}
		}

		/// <summary>
		/// Indexes the family with level - 2, which holds tier L at index L - 1: level 3 reads
		/// index 1, the level 2 entry. Level 1 returns null, so the bar starts at 0.
		/// </summary>
		private AchievementData GetPreviousAchievement(AchievementData aData)
		{
			if (aData.level > 1)
				return Game.instance.data.AchievementFamilies[aData.family][System.Convert.ToInt32(aData.level - 2)];
			else
				return null;
		}

		protected override void Initialize()
		{
			base.Initialize();

			// A fresh command is made on each initialization; Shutdown removes the listener, so a
			// card initialized again does not call OnClaim twice per tap.
			_command = new ServerCommand();
			claimButton.onClick.AddListener(OnClaim);
		}

		protected override void Shutdown()
		{
			base.Shutdown();

			_command = null;
			claimButton.onClick.RemoveListener(OnClaim);
		}

		private string GetName(AchievementData achData)
		{
			return Game.instance.text.GetAchievementsText(achData);
		}

		private string GetDescription(AchievementData achData)
		{
			return Game.instance.text.GetAchievementsDescription(achData);
		}

		protected override void OnUpdateUI()
		{
			rewardText.text = Game.instance.text.GetText("reward");
			gemsIcon.gameObject.SetActive(true);

			if (unclaimedRewards.Count > 0)
			{				
				claimButton.interactable = true;
				claimBackground.enabled = true;
				claimText.gameObject.SetActive(true);
				rewardPanel.gameObject.SetActive(false);

				cardBack.sprite = greenCard;

				// The bar spans the previous threshold to this one and is filled to its maximum,
				// and stars light up to level - 1.
				var achUpdated = unclaimedRewards[0];

				var prevAchievement = GetPreviousAchievement(achUpdated);

				achievementName.text = GetName(achUpdated).FormatTitle();
				ActivateStars(achUpdated.level - 1);
				achievementProgress.minValue = prevAchievement == null ? 0 : prevAchievement.threshold;
				achievementProgress.maxValue = achUpdated.threshold;
				achievementProgress.value = achievementProgress.maxValue;
				achievementProgressText.text = string.Format("{0}/{1}", achievementProgress.maxValue.FormatNumber(), achievementProgress.maxValue.FormatNumber());
				achievementDescription.text = string.Format(GetDescription(achUpdated), string.Format("<color=green>{0}</color>", achUpdated.threshold.FormatNumber()));
				// The gem amount is the second comma-separated field of the reward string, parsed
				// as an int; with no comma this throws IndexOutOfRangeException, and a non-numeric
				// field throws FormatException.
				gemsReward.text = System.Convert.ToInt32(achUpdated.reward.Split(',')[1]).FormatNumber();				
			}
			else
			{
				if (achievementData != null)
				{
					claimButton.interactable = false;
					claimBackground.enabled = false;
					claimText.gameObject.SetActive(false);
					rewardPanel.gameObject.SetActive(true);

					cardBack.sprite = normalCard;

					achievementName.text = GetName(achievementData).FormatTitle();

					var prevAchievement = GetPreviousAchievement(achievementData);
					achievementProgress.minValue = prevAchievement == null ? 0 : prevAchievement.threshold;
					achievementProgress.maxValue = achievementData.threshold;

					// Progress is the user's stat for the whole family: with a previous threshold
					// of 100, this threshold at 250 and a stat of 175, the bar sits halfway and
					// reads 175/250.
					var currentThreshold = Game.instance.user.AchievementStats.GetValue(achievementData.family);
					achievementProgress.value = currentThreshold;

					if (currentThreshold >= achievementData.threshold)
					{
						ActivateStars(5);
						achievementProgressText.text = string.Empty;
						achievementDescription.text = string.Format("<color=green>{0}</color>", Game.instance.text.GetText("completed"));
						rewardText.text = string.Empty;
						gemsReward.text = string.Empty;
						gemsIcon.gameObject.SetActive(false);
						rewardPanel.gameObject.SetActive(false);
					}
					else
					{
						ActivateStars(achievementData.level - 1);
						achievementProgressText.text = string.Format("{0}/{1}", currentThreshold.FormatNumber(), achievementProgress.maxValue.FormatNumber());
						achievementDescription.text = string.Format(GetDescription(achievementData), string.Format("<color=green>{0}</color>", achievementData.threshold.FormatNumber()));
						gemsReward.text = System.Convert.ToInt32(achievementData.reward.Split(',')[1]).FormatNumber();
					}
				}
			}
		}

		/// <summary>
		/// Enables each star whose index is at most numberToActivate and disables the rest; 2
		/// lights stars 1 and 2, 0 lights none, 5 or more lights all.
		/// </summary>
		private void ActivateStars(long numberToActivate)
		{
			foreach (var star in stars)
			{
				if (star.Key > numberToActivate)
				{
					star.Value.sprite = disabledStar;
				}
				else
				{
					star.Value.sprite = enabledStar;
				}
			}
		}

		private System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<long, Image>> stars
		{
			get
			{
				yield return new System.Collections.Generic.KeyValuePair<long, Image>(1, star1);
				yield return new System.Collections.Generic.KeyValuePair<long, Image>(2, star2);
				yield return new System.Collections.Generic.KeyValuePair<long, Image>(3, star3);
				yield return new System.Collections.Generic.KeyValuePair<long, Image>(4, star4);
				yield return new System.Collections.Generic.KeyValuePair<long, Image>(5, star5);
			}
		}

		/// <summary>
		/// Each tap adds a handler and disables the button until the response refreshes the card,
		/// so only one claim is pending at a time.
		/// </summary>
		private void OnClaim()
		{
			if (unclaimedRewards.Count > 0)
			{
				claimButton.interactable = false;
				_command.onServerResponseEvent += OnRewardClaimed;
				_command.Send("command", "ClaimReward", "uid", unclaimedRewards[0].uid);
			}
		}

		/// <summary>
		/// It unsubscribes first so each claim's handler fires once, then drops the claimed entry
		/// and calls UpdateUI so the card reflects the shorter list.
		/// </summary>
		private void OnRewardClaimed()
		{
			_command.onServerResponseEvent -= OnRewardClaimed;

			unclaimedRewards.RemoveAt(0);

			UpdateUI();
		}
	}
}
