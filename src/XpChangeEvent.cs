/*
 * Applies an experience change as a sequential event. Init sets xp and level, and only when
 * levelDelta is positive does it log and report the level-up and move the event's state machine
 * into LevelUpState. That state plays a sound, shows the level-up popup and stops once the popup's
 * callback fires.
 */
using UnityEngine;

namespace Bellanor
{
	[Bellanor.NetworkEventMetaData()]
	public class XpChangeEvent : SequentialNetworkEvent
	{
		[Bellanor.NetworkEventAttributeAlias("xp")]
		public long xp;

		[Bellanor.NetworkEventAttributeAlias("level")]
		public long level;
		
		[Bellanor.NetworkEventAttributeAlias("levelDelta")]
		public long levelDelta;
				
		public XpChangeEvent()
		{
		}
		
		protected override void Init()
		{
			base.Init();
			
			Game.instance.user.Xp.Set(xp);
			Game.instance.user.Level.Set(level);
			
			if(this.levelDelta > 0)
			{
				// The new level is logged as sent, so level 7 logs Player:LevelUp:7; unlike the
				// shop log, no one is added.
				Analytics.LogEvent(string.Format("{0}:{1}", "Player:LevelUp", level));
				AppsFlyerWrapper.TrackLevelUp(level);
				gameMachine.TransitionTo<LevelUpState>();
			}
		}

		public class LevelUpState : State
		{
			private bool _exitPopup = false;
		
			public LevelUpState() : base()
			{
			}
			
			protected override void TransitionIn(State previous)
			{
				base.TransitionIn(previous);
	
				var console = Control.Clone<PlayerLevelUpPopupControl>(WindowManager.instance.PopupsControls.PlayerLevelUpPopupControl);
				Game.instance.soundManager.PlaySound(eSoundId.eSFX_AchievementUnlock);
				console.callback += delegate()
				{
					_exitPopup = true;
				};
				WindowManager.instance.SetFullScreenWindow(console, false, false);
		
			}
			
			protected override Result Update()
			{
				if (_exitPopup)
				{
					return Result.Stop;
				}		

				return Result.Continue;
			}
			
		}
	}
}
