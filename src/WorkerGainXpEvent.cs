/*
 * Finds the worker by the uid inside the worker dictionary and updates it from that whole
 * dictionary; an unknown uid leaves every worker unchanged.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Bellanor
{
	[Bellanor.NetworkEventMetaData()]
	public class WorkerGainXpEvent : NetworkEvent
	{
		[Bellanor.NetworkEventAttributeAlias("worker")]
		public Dictionary<string, object> worker;

		[Bellanor.NetworkEventAttributeAlias("gained")]
		public long gained;
		
		public WorkerGainXpEvent()
		{
		}
		public override NetworkEventExecuteResult Execute()
		{
			Worker w = Game.instance.user.FindWorkerByUid(worker["uid"] as string);
			if (w != null) {
				w.UpdateFrom(worker);
			}
			return base.Execute();
		}
	}
}
