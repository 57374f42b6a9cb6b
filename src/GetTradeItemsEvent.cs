/*
 * Carries a list of trade items as raw objects; Execute adds no handling and returns the base
 * result.
 */
using UnityEngine;
using System.Collections.Generic;
using Bellanor;

namespace Bellanor
{
	[NetworkEventMetaData()]
	public class GetTradeItemsEvent : NetworkEvent
	{
		public GetTradeItemsEvent ()
		{
		}

		[NetworkEventAttributeAlias("items")]
		public List<object> items;

		public override NetworkEventExecuteResult Execute ()
		{
			return base.Execute ();
		}
	}
}
