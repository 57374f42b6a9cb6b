/*
 * Updates the user's roulette from the message data and returns Stop directly instead of the base
 * result.
 */
using UnityEngine;

namespace Bellanor
{
	[Bellanor.NetworkEventMetaData()]
	public class UpdateRouletteEvent : NetworkEvent
	{
		public UpdateRouletteEvent()
		{
		}
		public override NetworkEventExecuteResult Execute()
		{
			Game.instance.user.Roulette.UpdateFrom(this.data);
			
			return NetworkEventExecuteResult.Stop;
		}
	}
}
