/*
 * Replaces the user's energy with the energy value carried in the message, as a set rather than a
 * delta, then returns the base result.
 */
using UnityEngine;
using Bellanor;

namespace Bellanor
{
	[NetworkEventMetaData()]
	public class EnergyChangeEvent : NetworkEvent
	{
		public EnergyChangeEvent ()
		{
		}

		[NetworkEventAttributeAlias("energy")]
		public long energy;

		public override NetworkEventExecuteResult Execute ()
		{
			Game.instance.user.Energy.Set(energy);

			return base.Execute ();
		}
	}
}
