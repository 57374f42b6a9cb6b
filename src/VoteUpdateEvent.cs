/*
 * Stores the vote string from the message on the user's vote value, then returns the base result.
 */
using UnityEngine;

namespace Bellanor
{
	[Bellanor.NetworkEventMetaData()]
	public class VoteUpdateEvent : NetworkEvent
	{
		[Bellanor.NetworkEventAttributeAlias("vote")]
		public string vote;
		
		public VoteUpdateEvent()
		{
		}
		public override NetworkEventExecuteResult Execute()
		{
			Game.instance.user.vote.Set(this.vote);
			return base.Execute();
		}
	}
}
