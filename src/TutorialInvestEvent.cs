/*
 * Stores the tutInv value on the user's TutorialInvest and returns Stop directly rather than the
 * base result.
 */
using UnityEngine;

namespace Bellanor
{
	[Bellanor.NetworkEventMetaData()]
	public class TutorialInvestEvent : NetworkEvent
	{
		[Bellanor.NetworkEventAttributeAlias("tutInv")]
		public long tutInv;

		public TutorialInvestEvent()
		{
		}
		public override NetworkEventExecuteResult Execute()
		{
			Game.instance.user.TutorialInvest.value = tutInv;
			return NetworkEventExecuteResult.Stop;
		}
	}
}
