/*
 * Builds the achievement list: one card per achievement family, sorted, then added to the list
 * view, with the view's selection relayed through onAchievementCardSelected. Start subscribes and
 * fills the view once; RefreshItems can be called again to rebuild from current user data.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using Opencoding.UI;
using System;
using Opencoding.UI.Effects;

namespace Bellanor
{
	public class AchievementCardsControl : Control
	{
		public ListView listView;
		public Action<object> onAchievementCardSelected;

		protected override void Start()
		{
			base.Start();

			listView.onObjectSelected += OnSelectedObjectChange;
			RefreshItems();
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();

			listView.onObjectSelected -= OnSelectedObjectChange;
		}

		public void RefreshItems()
		{
			listView.DeleteAll();

			var achievementsNotYetClaimed = new Dictionary<string, List<AchievementData>>();
			List<AchievementCardControl.CardInfo> allAchievements = new List<AchievementCardControl.CardInfo>();

			// Sort user achievements and make list of all unclaimed achievements
			var userAchievementDictionary = new Dictionary<string, List<Achievement>>();

			// Each family's non-hidden, unclaimed achievement data is collected into one list,
			// which is handed to that family's card.
			foreach (var achievement in Game.instance.user.Achievements)
			{
				userAchievementDictionary.AddValueToList(achievement.data.family, achievement);
				if (!achievement.data.hidden && !achievement.claimed)
					achievementsNotYetClaimed.AddValueToList(achievement.data.family, achievement.data);
			}

			foreach (var aFamily in userAchievementDictionary.Keys)
			{
				// Sorting each family by descending level makes First() the highest tier the user
				// owns.
				userAchievementDictionary[aFamily].Sort((a, b) => b.data.level.CompareTo(a.data.level));
			}

			foreach (var family in Game.instance.data.AchievementFamilies.Keys)
			{
				if (userAchievementDictionary.ContainsKey(family))
				{											// User already has an achievement of this type, add the next achievement or last one in the series
					var maxAchievement = userAchievementDictionary[family].First().data;

					if (maxAchievement.hidden) continue;

					// Tier L sits at index L - 1, so index level is the next tier: with five tiers
					// and a top owned level of 2, the card shows index 2 (level 3); at level 5 the
					// owned top tier itself is shown.
					if (maxAchievement.level < Game.instance.data.AchievementFamilies[family].Count)
					{
						var aData = Game.instance.data.AchievementFamilies[family][System.Convert.ToInt32(maxAchievement.level)];
						allAchievements.Add(new AchievementCardControl.CardInfo(aData, achievementsNotYetClaimed.ContainsKey(aData.family) ? achievementsNotYetClaimed[aData.family] : Enumerable.Empty<AchievementData>().ToList()));

					}
					else
					{
						allAchievements.Add(new AchievementCardControl.CardInfo(maxAchievement, achievementsNotYetClaimed.ContainsKey(maxAchievement.family) ? achievementsNotYetClaimed[maxAchievement.family] : Enumerable.Empty<AchievementData>().ToList()));
					}
					
				}
				else
				{											// User doesn't have any of this type of achievement yet, add the first one
					var aData = Game.instance.data.AchievementFamilies[family][0];

					if (aData.hidden) continue;

					allAchievements.Add(new AchievementCardControl.CardInfo(aData, achievementsNotYetClaimed.ContainsKey(aData.family) ? achievementsNotYetClaimed[aData.family] : Enumerable.Empty<AchievementData>().ToList()));
				}
			}

			// Sort the list
			allAchievements.Sort((a, b) =>
			{
			    // Cards with more unclaimed rewards come first. Otherwise, comparing threshold
			    // minus stat, an unfinished card precedes a finished one, and two unfinished cards
			    // sort by what remains, so 30 remaining comes before 100. Two finished cards
			    // compare equal, and List.Sort is unstable, so their order can vary.
			    if (a.unclaimedAchievements.Count < b.unclaimedAchievements.Count) return 1;
			    if (a.unclaimedAchievements.Count > b.unclaimedAchievements.Count) return -1;

			    var aDiff = a.achievementData.threshold - Game.instance.user.AchievementStats.GetValue(a.achievementData.family);
			    var bDiff = b.achievementData.threshold - Game.instance.user.AchievementStats.GetValue(b.achievementData.family);

			    if (aDiff > 0 && bDiff > 0)
			    {
			        if (aDiff < bDiff) return -1;
			        if (aDiff > bDiff) return 1;
			    }
			    else
			    {
			        if (aDiff <= 0 && bDiff > 0) return 1;
			        if (aDiff > 0 && bDiff <= 0) return -1;
			    }

			    return 0;
			});

			foreach (var achievementCard in allAchievements)
			{
				listView.AddItem(achievementCard);
			}
		}

		/// <summary>
		/// Forwards the view's selection only when a listener is attached.
		/// </summary>
		private void OnSelectedObjectChange()
		{
			if (onAchievementCardSelected != null)
				Utils.Fire(onAchievementCardSelected, listView.SelectedObject);
		}
	}
}
