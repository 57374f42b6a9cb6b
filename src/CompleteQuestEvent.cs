/*
 * Records an analytics event for a chest received with a completed quest, then returns Stop
 * without calling the base Execute.
 */
using UnityEngine;
using Bellanor;

namespace Bellanor
{
	[NetworkEventMetaData()]
	public class CompleteQuestEvent : NetworkEvent
	{
		public CompleteQuestEvent ()
		{
		}

		[NetworkEventAttributeAlias("chest")]
		public string chestUid;

		public override NetworkEventExecuteResult Execute ()
		{
			// A message with no chest uid logs no analytics event.
			if(chestUid != null)
			{
				Analytics.LogEvent(string.Format("Chest:Recieved:{0}", chestUid));
			}

			return NetworkEventExecuteResult.Stop;
		}
	}
}
