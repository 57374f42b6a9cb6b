/*
 * Starts a visit by moving the game machine into a new StateVisit built from this event, then
 * returns the base result.
 */
using UnityEngine;

namespace Bellanor
{
	[Bellanor.NetworkEventMetaData()]
	public class UpdateVisitingUser : NetworkEvent
	{
		public UpdateVisitingUser()
		{
		}
		public override NetworkEventExecuteResult Execute()
		{
			// start visit.
			Game.instance.gameMachine.TransitionTo(new StateVisit(this));
			
			return base.Execute();
		}
	}
}
