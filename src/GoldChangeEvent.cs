/*
 * Replaces the user's gold with the gold value from the message, as a set rather than an addition,
 * and returns Stop instead of the base result.
 */
using UnityEngine;
using Bellanor;

namespace Bellanor
{
	[NetworkEventMetaData()]
	public class GoldChangeEvent : NetworkEvent
	{
		public GoldChangeEvent ()
		{
		}
		
		[NetworkEventAttributeAlias("gold")]
		public long gold;
		
		[NetworkEventAttributeAlias("tGold")]
		public long totalGold;
		
		public override NetworkEventExecuteResult Execute ()
		{
			Game.instance.user.Gold.value = gold;			
			return NetworkEventExecuteResult.Stop;			
		}
	}
}
