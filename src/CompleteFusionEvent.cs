/*
 * Finishes a fusion on one crafting slot: the slot found by index receives the new item uid and
 * quality, then its crafting is ended.
 */
using UnityEngine;
using Bellanor;

namespace Bellanor
{
	[NetworkEventMetaData()]
	public class CompleteFusionEvent : NetworkEvent
	{
		public CompleteFusionEvent ()
		{
		}
		
		[NetworkEventAttributeAlias("index")]
		public long index;
		
		[NetworkEventAttributeAlias("uid")]
		public string uid;

		[NetworkEventAttributeAlias("quality")]
		public long quality;
		
		public override NetworkEventExecuteResult Execute ()
		{
			Slot currentSlot = Game.instance.user.FindSlotByIndex(index);

			currentSlot.Uid.TrySetValue(uid);
			currentSlot.Quality.TrySetValue(quality);
			// Uid and quality are set before EndCrafting, so the slot already holds the result
			// when crafting ends.
			currentSlot.EndCrafting();

			return base.Execute ();
		}
	}
}
