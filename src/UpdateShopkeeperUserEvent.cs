/*
 * Registers the event type but changes no state; Execute only returns the base result.
 */
using UnityEngine;

namespace Bellanor
{
	[Bellanor.NetworkEventMetaData()]
	public class UpdateShopkeeperUserEvent : NetworkEvent
	{
		public UpdateShopkeeperUserEvent()
		{
		}
		public override NetworkEventExecuteResult Execute()
		{
			return base.Execute();
		}
	}
}
