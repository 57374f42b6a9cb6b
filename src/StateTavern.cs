/*
 * Game state that switches to the tavern layout on entry and does nothing more, with Update
 * keeping it running until another transition.
 */
using UnityEngine;
using Bellanor;

namespace Bellanor
{
    public class StateTavern : State
    {
        public StateTavern()
        {
        }

        protected override void TransitionIn(State previous)
        {
            Game.instance.views.SetLayout<LayoutTavern>();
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
