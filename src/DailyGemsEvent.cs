/*
 * Applies a daily gems grant. Init subtracts the granted amount from the user's daily gems
 * counter. Once startup has finished, it also enters a state that shows the daily gems popup until
 * the popup is closed.
 */
using UnityEngine;
using Bellanor;

namespace Bellanor
{
	[NetworkEventMetaData()]
	public class DailyGemsEvent : SequentialNetworkEvent
	{
		public DailyGemsEvent ()
		{
		}

		[NetworkEventAttributeAlias("gems")]
		public long gems;

		public class DailyGemsEventState: State {

			public DailyGemsEventState (long gems)
			{
				_gems = gems;
			}

			protected override void TransitionIn (State previous)
			{
				base.TransitionIn (previous);
				pop = WindowManager.instance.PopupsControls.DailyGemsPopupControl.Clone();
				pop.Init(_gems, delegate{
					_exitPopup = true;
				});
				WindowManager.instance.SetPopupWindow(pop);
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

			private bool _exitPopup;
			private long _gems;
			private DailyGemsPopupControl pop;
		};

		protected override void Init ()
		{
			base.Init ();

			// Example: a counter of 50 and a message with gems 10 leaves 40.
			Game.instance.user.dailyGems.Set(Game.instance.user.dailyGems - gems);

			// Before startup finishes, the counter is still updated but no popup state is entered.
			if(Game.instance.startUpManager.isFinished)
			{
				gameMachine.TransitionTo(new DailyGemsEventState(gems));
			}
		}
	}
}
