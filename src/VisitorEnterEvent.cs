/*
 * Resets the visitor at index before updating it from the message data, unlike VisitorUpdateEvent,
 * which updates in place.
 */
using UnityEngine;

namespace Bellanor
{
	[Bellanor.NetworkEventMetaData()]
	public class VisitorEnterEvent : NetworkEvent
	{

		[Bellanor.NetworkEventAttributeAlias("index")]
		public long index;

		public VisitorEnterEvent()
		{
		}
		public override NetworkEventExecuteResult Execute()
		{
			Visitor visitor = Game.instance.user.FindVisitorByIndex(this.index);
			visitor.Reset();
			visitor.UpdateFrom(this.data);

			return base.Execute();
		}
	}
}
