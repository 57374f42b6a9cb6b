/*
 * Updates the visitor at index in place from the whole message data, without resetting it first.
 */
using UnityEngine;

namespace Bellanor
{
	[Bellanor.NetworkEventMetaData()]
	public class VisitorUpdateEvent : NetworkEvent
	{

		[Bellanor.NetworkEventAttributeAlias("index")]
		public long index;

		public VisitorUpdateEvent()
		{
		}
		public override NetworkEventExecuteResult Execute()
		{
			Game.instance.user.FindVisitorByIndex(this.index).UpdateFrom(this.data);

			return base.Execute();
		}
	}
}
