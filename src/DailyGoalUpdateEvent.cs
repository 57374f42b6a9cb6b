/*
 * Refreshes the user's daily goal from the message data. When the goal has no uid afterwards, it
 * enters FragmentEventState to open the fragment popup.
 */
using UnityEngine;
using Bellanor;

namespace Bellanor
{
	[NetworkEventMetaData()]
	public class DailyGoalUpdateEvent : SequentialNetworkEvent
	{
		public DailyGoalUpdateEvent ()
		{
		}
		
		public class FragmentEventState : State {
			
			private bool _exitPopup;
			private FragmentPopupControl _fragmentPopupControl;

			
			protected override void TransitionIn (State previous)
			{
				base.TransitionIn (previous);
				_fragmentPopupControl = WindowManager.instance.PopupsControls.FragmentPopupControl.Clone();
				WindowManager.instance.SetPopupWindow(_fragmentPopupControl);
				// The flag is set right after the popup opens, so the first Update returns Stop
				// and the sequence does not wait for the popup to close.
				_exitPopup = true;
			}
			
			protected override State.Result  Update ()
			{
				if(_exitPopup)
				{
					return State.Result.Stop;
				}
				return State.Result.Continue;
			}
			
			protected override void TransitionOut (State next)
			{
				base.TransitionOut (next);
			}
		};

		protected override void Init ()
		{
			base.Init ();
			Game.instance.user.dailyGoal.UpdateFrom(this.data);
			// The check runs after UpdateFrom, so it reads the goal as updated by this message.
			if(string.IsNullOrEmpty(Game.instance.user.dailyGoal.uid))
			{
				gameMachine.TransitionTo(new FragmentEventState());
			}
		}
	}
}
