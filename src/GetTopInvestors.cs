/*
 * Carries the top investor entries as a raw object list; Execute returns Stop directly without
 * calling the base Execute.
 */
using UnityEngine;
using Bellanor;
using System.Collections.Generic;

namespace Bellanor
{
	[NetworkEventMetaData()]
	public class GetTopInvestors : NetworkEvent
	{
		public GetTopInvestors ()
		{
		}
		
		[NetworkEventAttributeAlias("top")]
		public List<object> topInvestors;
		
		
		public override NetworkEventExecuteResult Execute ()
		{
			return NetworkEventExecuteResult.Stop;
		}
	}
}
