/*
 * Visit state built from an UpdateVisitingUser: entering starts visiting that user and leaving
 * stops the visit, so each start is paired with a stop.
 */
using UnityEngine;
using Bellanor;

namespace Bellanor
{
    public class StateVisit : StateShopstory {

        UpdateVisitingUser _visitingUser;

        public StateVisit(UpdateVisitingUser visitingUser)
        {
            _visitingUser = visitingUser;
        }

        protected override void TransitionIn(State previous)
        {
            Game.instance.StartVisitUser(_visitingUser);
        }

        protected override void TransitionOut(State next)
        {
            Game.instance.StopVisitUser();
        }
    }
}
