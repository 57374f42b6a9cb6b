/*
 * Carries a list of candidate cities from the server; Execute does nothing with them and returns
 * the base result.
 */
using UnityEngine;
using Bellanor;
using System.Collections.Generic;

namespace Bellanor
{
	[NetworkEventMetaData()]
	public class GetCitiesEvent : NetworkEvent
	{
		public GetCitiesEvent ()
		{
		}
		
		[NetworkEventAttributeAlias("candidates")]
		public List<object> candidates;
		
		public override NetworkEventExecuteResult Execute ()
		{
			return base.Execute ();
		}
	}
}
