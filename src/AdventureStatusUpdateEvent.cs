/*
 * Upserts an adventure status from a server event. It looks the status up by uid and updates it
 * from the event data, or creates, fills and adds a new one when none exists.
 */
using UnityEngine;

using Bellanor;

namespace Bellanor
{
    [NetworkEventMetaData()]
    public class AdventureStatusUpdateEvent: NetworkEvent
	{
		[NetworkEventAttributeAlias("uid")]
		public string   uid;
	    
        public AdventureStatusUpdateEvent() { }

		public override NetworkEventExecuteResult Execute ()
		{
			var adventureStatus = Game.instance.user.FindAdventureStatusByUid(uid);
			if(null == adventureStatus)
			{
				adventureStatus = new AdventureStatus();
				adventureStatus.UpdateFrom (data);
				Game.instance.user.AdventureStatuses.Add(adventureStatus);
			}
			else
			{
				adventureStatus.UpdateFrom (data);
			}

			return base.Execute ();
		}
    }
}
