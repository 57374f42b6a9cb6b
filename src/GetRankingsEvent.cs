/*
 * Carries the ranking entries from the server as a raw object list; Execute only returns the base
 * result.
 */
using UnityEngine;
using Bellanor;
using System.Collections.Generic;

namespace Bellanor
{
	[NetworkEventMetaData()]
	public class GetRankingsEvent : NetworkEvent
	{
		public GetRankingsEvent ()
		{
		}
		
		[NetworkEventAttributeAlias("ranks")]
		public List<object> ranks;
		
		public override NetworkEventExecuteResult Execute ()
		{
			return base.Execute ();
		}
	}
}
