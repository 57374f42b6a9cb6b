/*
 * Updates a worker from the worker dictionary as WorkerGainXpEvent does, but it is a sequential
 * event and returns Stop directly instead of the base result.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Bellanor
{
	[Bellanor.NetworkEventMetaData()]
	public class WorkerLevelUpEvent : SequentialNetworkEvent
	{
		[Bellanor.NetworkEventAttributeAlias("worker")]
		public Dictionary<string, object> worker;

		public WorkerLevelUpEvent()
		{
		}
		public override NetworkEventExecuteResult Execute()
		{
			Worker w = Game.instance.user.FindWorkerByUid(worker["uid"] as string);
			if (w != null) {
				w.UpdateFrom(worker);
			}
			return NetworkEventExecuteResult.Stop;
		}
	}
}
