/*
 * Carries one trade item as a raw key-value dictionary; Execute adds no handling and returns the
 * base result.
 */
using UnityEngine;
using System.Collections.Generic;
using Bellanor;

namespace Bellanor
{
	[NetworkEventMetaData()]
	public class GetTradeItemEvent : NetworkEvent
	{
		public GetTradeItemEvent ()
		{
		}

		[NetworkEventAttributeAlias("item")]
		public Dictionary<string, object> item;

		public override NetworkEventExecuteResult Execute ()
		{
			return base.Execute ();
		}
	}
}
