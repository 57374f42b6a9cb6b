/*
 * Finds the worker by uid and updates it from the whole message data, then returns the base
 * result.
 */
using UnityEngine;

namespace Bellanor
{
	[Bellanor.NetworkEventMetaData()]
	public class WorkerUpdateEvent : NetworkEvent
	{
		[Bellanor.NetworkEventAttributeAlias("uid")]
		public string uid;

		public WorkerUpdateEvent()
		{
		}
		public override NetworkEventExecuteResult Execute()
		{
			Worker w = Game.instance.user.FindWorkerByUid(uid);
			w.UpdateFrom(data);
			return base.Execute();
		}
	}
}
