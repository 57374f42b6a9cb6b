/*
 * Updates several trades at once. Each list entry is a dictionary whose index entry, cast to long,
 * selects the trade, which that entry then updates.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Bellanor
{
	[Bellanor.NetworkEventMetaData()]
	public class UpdateTradesEvent : NetworkEvent
	{
		[Bellanor.NetworkEventAttributeAlias("trades")]
		public List<object> trades;

		public UpdateTradesEvent()
		{
		}
		public override NetworkEventExecuteResult Execute()
		{
			foreach(object tObj in trades)
			{
				Dictionary<string, object> tData = tObj as Dictionary<string, object>;
				Trade trade = Game.instance.user.findTradeByIndex((long)tData["index"]);
				trade.UpdateFrom(tData);
			}
			return base.Execute();
		}
	}
}
