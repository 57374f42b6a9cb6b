/*
 * Game state that sets the workshop layout on entry and then stays active, reached from StatePlay
 * once its startup updates are done.
 */
using UnityEngine;
using Bellanor;

namespace Bellanor
{
    public class StateWorkshop : State
    {
        public StateWorkshop()
        {
        }

        protected override void TransitionIn(State previous)
        {
            Game.instance.views.SetLayout<LayoutWorkshop>();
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
