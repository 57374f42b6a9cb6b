/*
 * A StateShopstory state that sets the city layout on entry, then keeps continuing with no exit
 * work.
 */
using UnityEngine;

namespace Bellanor
{
	public class StateCity : StateShopstory
	{
		protected override void TransitionIn(State previous)
		{ 
			Game.instance.views.SetLayout<LayoutCity>();
		}

		protected override State.Result Update()
		{
			return Result.Continue; 
		}

		protected override void TransitionOut(State next)
		{
		}
	}
}
