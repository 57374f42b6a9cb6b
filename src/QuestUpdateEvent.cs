/*
 * Finds the quest at the message's index, updates it from the full message data and returns the
 * base result.
 */
using UnityEngine;
using Bellanor;

namespace Bellanor
{
	[NetworkEventMetaData()]
	public class QuestUpdateEvent : NetworkEvent
	{
		public QuestUpdateEvent ()
		{
		}
		
		[NetworkEventAttributeAlias("index")]
		public long index;
		
		public override NetworkEventExecuteResult Execute ()
		{
			Quest q = Game.instance.user.FindQuestByIndex(index);

			q.UpdateFrom(data);

			return base.Execute ();
		}
	}
}
