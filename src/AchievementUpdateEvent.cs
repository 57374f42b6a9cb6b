/*
 * Refreshes the user's achievement statistics from the event data, then returns the base
 * NetworkEvent result.
 */
using UnityEngine;

using Bellanor;

namespace Bellanor
{
    [NetworkEventMetaData()]
    public class AchievementUpdateEvent: NetworkEvent
    {
        public AchievementUpdateEvent() { }

        public override NetworkEventExecuteResult Execute()
        {
			Game.instance.user.AchievementStats.UpdateFrom(data);

            return base.Execute();
        }
    }
}
