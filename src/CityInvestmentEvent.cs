/*
 * Handles a city investment message with no client-side work and returns the base result
 * unchanged.
 */
using UnityEngine;
using Bellanor;

namespace Bellanor
{
	[NetworkEventMetaData()]
	public class CityInvestmentEvent : NetworkEvent
	{
		public CityInvestmentEvent ()
		{
		}
		
		public override NetworkEventExecuteResult Execute ()
		{
			return base.Execute ();
		}
	}
}
