/*
 * Handles the sequential server event for an unlocked achievement. It logs the unlock to analytics
 * and tracking. It then refreshes the matching achievement from the event data, or, when the user
 * has none, creates and adds one and plays the unlock sound.
 */
using UnityEngine;

using Bellanor;

namespace Bellanor
{
    [NetworkEventMetaData()]
    public class AchievementUnlockedEvent: SequentialNetworkEvent
    {
		[NetworkEventAttributeAlias("uid")]
		public string achievementUid;

        public AchievementUnlockedEvent() { }

        public override NetworkEventExecuteResult Execute()
        {
			var a = Game.instance.user.FindAchievementByUid(achievementUid);

			Analytics.LogEvent("Player:Achievement:Completed:" + achievementUid);
			AppsFlyerWrapper.TrackAchievement(achievementUid);

			if (a == null)
			{
				a = new Achievement();
				a.UpdateFrom(data);
				Game.instance.user.Achievements.Add(a);

				// SFX
				Game.instance.soundManager.PlaySound(eSoundId.eSFX_AchievementUnlock);
			}
			else
			{
				a.UpdateFrom(data);
			}

            return NetworkEventExecuteResult.Stop;
        }
    }
}
