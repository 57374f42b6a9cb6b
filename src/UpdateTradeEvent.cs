/*
 * Finds the trade by the message's index entry, cast straight to long, and updates it from the
 * whole message data.
 */
using UnityEngine;

namespace Bellanor
{
	[Bellanor.NetworkEventMetaData()]
	public class UpdateTradeEvent : NetworkEvent
	{
		public UpdateTradeEvent()
		{
		}
		public override NetworkEventExecuteResult Execute()
		{
			Trade trade = Game.instance.user.findTradeByIndex((long)data["index"]);
			trade.UpdateFrom(data);

			return base.Execute();
		}
	}
}
