/*
 * On entry, empties the fullscreen window stack and switches to the chest layout; updating only
 * continues, and exit does nothing.
 */
using UnityEngine;

namespace Bellanor
{
	public class StateChest : State
	{
		protected override void TransitionIn(State previous)
		{
			WindowManager.instance.stacksManager.fullscreenStack.RemoveAllWindow();
			Game.instance.views.SetLayout<LayoutChest>();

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
