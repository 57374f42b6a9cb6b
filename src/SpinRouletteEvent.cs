/*
 * Carries a roulette spin result (type, uid, quantity, quality) but changes no game state; Execute
 * returns Stop directly instead of the base result.
 */
using UnityEngine;

namespace Bellanor
{
	[Bellanor.NetworkEventMetaData()]
	public class SpinRouletteEvent : NetworkEvent
	{
		[Bellanor.NetworkEventAttributeAlias("type")]
		public string type;

		[Bellanor.NetworkEventAttributeAlias("uid")]
		public string uid;

		[Bellanor.NetworkEventAttributeAlias("qty")]
		public long quantity;

		[Bellanor.NetworkEventAttributeAlias("qual")]
		public long quality;

		public SpinRouletteEvent()
		{
		}
		public override NetworkEventExecuteResult Execute()
		{
			return NetworkEventExecuteResult.Stop;
		}
	}
}
