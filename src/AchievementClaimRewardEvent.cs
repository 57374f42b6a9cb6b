/*
 * Handles the server event for a claimed achievement reward by refreshing the achievement with the
 * matching uid from the event data.
 */
using UnityEngine;

using Bellanor;

namespace Bellanor
{
    [NetworkEventMetaData()]
    public class AchievementClaimRewardEvent: NetworkEvent
    {
        [NetworkEventAttributeAlias("uid")]
        public string uid;

        public AchievementClaimRewardEvent() { }

        public override NetworkEventExecuteResult Execute()
        {
			Game.instance.user.FindAchievementByUid(uid).UpdateFrom(data);

			return NetworkEventExecuteResult.Stop;
        }
    }
}
