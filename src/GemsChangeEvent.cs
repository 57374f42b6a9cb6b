/*
 * Sets the user's gem total to the server amount plus any fake free gems, and returns Stop.
 */
using UnityEngine;
using Bellanor;

namespace Bellanor
{
	[NetworkEventMetaData()]
	public class GemsChangeEvent : NetworkEvent
	{
		public GemsChangeEvent ()
		{
		}
		
		[NetworkEventAttributeAlias("gems")]
		public long gems;
		
		public override NetworkEventExecuteResult Execute ()
		{
			// Example: 100 from the server with FakeGemAmount 20 gives 120; without fake gems it
			// gives 100.
			Game.instance.user.Gems.value = gems + (Game.instance.user.hasFakeFreeGems ? Game.instance.user.FakeGemAmount : 0);
			return NetworkEventExecuteResult.Stop;			
		}
	}
}
