/*
 * Game state that clears the fullscreen window stack and sets the roulette layout on entry, then
 * stays active until another transition is made elsewhere.
 */
using UnityEngine;
using Bellanor;

namespace Bellanor
{
    public class StateRoulette : State
    {
        public StateRoulette()
        {
        }

        protected override void TransitionIn(State previous)
        {
            WindowManager.instance.stacksManager.fullscreenStack.RemoveAllWindow();
            Game.instance.views.SetLayout<LayoutRoulette>();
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
