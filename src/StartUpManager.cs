/*
 * Runs a one-time startup sequence as a state machine driven by the game scheduler. Start
 * registers the update callback and a listener for daily-gem server events, and creates the
 * machine. Init must be called after Start to enter the first state. The states run in this order:
 * wait for promotions and the workshop state, show news, show daily gems if an event arrived, show
 * a module upgrade, then stop. Each state after the first waits until no UI layer is open before
 * moving on.
 */
using System;

namespace Bellanor
{
	public class StartUpManager : Control
	{
		#region --- public vars ---
		public bool isFinished { get { return _isFinished; } }

		/// <summary>
		/// Set by the server event listener and read by DailyGemsState. It stays null if no event
		/// has arrived.
		/// </summary>
		public DailyGemsEvent dailyGemsEvent;
		#endregion

		#region --- private vars ---
		private bool _isFinished;
		private Machine _machine;
		#endregion

		public StartUpManager()
		{
		}

		protected override void Start()
		{
			base.Start();
			Game.instance.gameScheduler.RegisterUpdate(UpdateFsm, Scheduler.Priority.Fsm);
			Game.instance.serverEventDispatcher.AddListener<DailyGemsEvent>(OnDailyGemsEvent);
			_machine = new Machine("LoginManager");
			_machine.onStop += OnMachineStop;
		}

		/// <summary>
		/// Uses the machine created in Start, so it must be called after Start.
		/// </summary>
		public void Init()
		{
			_machine.TransitionTo<InitState>();
		}

		#region --- Private/Protected ---

		/// <summary>
		/// Undoes the registrations made in Start and clears the cached event, so events that
		/// arrive later are not kept.
		/// </summary>
		private void DoShutdown()
		{
			_isFinished = true;
			dailyGemsEvent = null;
			Game.instance.serverEventDispatcher.RemoveListener<DailyGemsEvent>(OnDailyGemsEvent);
			Game.instance.gameScheduler.UnregisterUpdate(UpdateFsm);
			_machine.onStop -= OnMachineStop;
		}

		private void OnMachineStop(object sender, Machine.EventArgs e)
		{
			DoShutdown();
		}

		private void OnDailyGemsEvent(object sender, NetworkEventDispatcher.EventArgs e)
		{
			dailyGemsEvent = e.evt as DailyGemsEvent;
		}

		private void UpdateFsm()
		{
			// Machine updates pause while a view transition runs, so no state advances in the
			// middle of a transition.
			if (_machine.started && !Game.instance.views.IsInTransition())
			{
				_machine.Update();
			}
		}

		#endregion

		#region --- State Classes ---
		private class InitState : State
		{
			private bool _arePromotionsLoaded;
			private bool _isInRightLayout;

			protected override void TransitionIn(State previous)
			{
				base.TransitionIn(previous);

				//from www.text to Json to Promotions
				var w = new WebAssetLoader();
				// The loaded flag is set even when the response is not a JSON object, so startup
				// continues without promotions instead of waiting.
				w.Load("https://promotions-data.example/data/promotions/promotions.json", www =>
				{
					var json = MiniJSON.Json.Deserialize(www.text) as System.Collections.Generic.Dictionary<string, object>;
					if (json != null)
						Game.instance.user.Promotions.UpdateFrom(System.Linq.Enumerable.ToList(json.Values));

					_arePromotionsLoaded = true;
				});
			}

			protected override Result Update()
			{
				// Once the workshop state is seen outside a transition, this flag stays set even
				// if the game later leaves that state.
				if (!_isInRightLayout && Game.instance.gameMachine.InIn<StateWorkshop>() && !Game.instance.views.IsInTransition())
				{
					_isInRightLayout = true;
				}

				if (_arePromotionsLoaded && _isInRightLayout)
					return Result.TransitionTo<NewsState>();

				return Result.Continue;
			}
		}
		private class NewsState : State
		{
			public NewsState()
			{
			}

			protected override void TransitionIn(State previous)
			{
				base.TransitionIn(previous);

				// Notifications and Promotions
				var broadcastNotifications = Game.instance.chat != null ? Game.instance.chat.GetBroadcasts(Chat.Target.Notification) : new System.Collections.Generic.Queue<Chat.Broadcast>();

				// Check if it has passed more than 1 hour
				var gameNewsLastShow = new DateTime(0);
				if (Game.instance.gameCookie.HasKey("GameNews:" + Game.instance.user.Id))
				{
					// The stored value is the earliest time the news may show again, written below
					// with ToString and parsed back here with Convert.ToDateTime.
					gameNewsLastShow = Convert.ToDateTime(Game.instance.gameCookie.GetString("GameNews:" + Game.instance.user.Id, string.Empty));
				}

				if (Game.instance.user.CanSeeNews)
				{
					// If there are notifications or valid promotions and it has passed 1 hour since last time showed show the notifications
					if (broadcastNotifications.Count > 0 || (System.Linq.Enumerable.Count(Game.instance.user.Promotions, x => x.isValid) > 0 && DateTime.UtcNow > gameNewsLastShow))
					{
						var notificationsControl = Control.Clone(WindowManager.instance.PopupsControls.promotionsPrefab);
						notificationsControl.loginNotificationControl.isReverse = true;
						notificationsControl.loginNotificationControl.data = broadcastNotifications;
						WindowManager.instance.SetFullScreenWindow(notificationsControl);
					}
				}

				// Save the date from which the news may be shown again
				if (Bootstrap.instance.buildSettings.IsDevVersion())
				{
					Game.instance.gameCookie.SetString("GameNews:" + Game.instance.user.Id, DateTime.UtcNow.AddDays(1).ToString());
				}
				else
				{
					Game.instance.gameCookie.SetString("GameNews:" + Game.instance.user.Id, DateTime.UtcNow.AddHours(1).ToString());
				}
			}


			protected override Result Update()
			{
				// Waits until the news window, if one was opened, is closed before offering daily
				// gems.
				if (WindowManager.instance.stacksManager.currentLayer == WindowStacksManager.UILayer.None)
					return Result.TransitionTo<DailyGemsState>();

				return Result.Continue;
			}
		}
		private class DailyGemsState : State
		{
			public DailyGemsState()
			{
			}

			protected override void TransitionIn(State previous)
			{
				base.TransitionIn(previous);

				// Daily Gems
				var dailyGems = Game.instance.startUpManager.dailyGemsEvent;
				// No popup appears when no daily-gems event was received before this state.
				if (dailyGems != null)
				{
					var pop = Control.Clone(WindowManager.instance.PopupsControls.DailyGemsPopupControl);
					pop.Init(dailyGems.gems, null);
					WindowManager.instance.SetPopupWindow(pop);
				}
			}

			protected override Result Update()
			{
				if (WindowManager.instance.stacksManager.currentLayer == WindowStacksManager.UILayer.None)
					return Result.TransitionTo<ModuleFinishedState>();

				return Result.Continue;
			}
		}

		private class ModuleFinishedState : State
		{
			public ModuleFinishedState()
			{
			}

			protected override void TransitionIn(State previous)
			{
				base.TransitionIn(previous);

				// Module Rewards
				var shopWorkshop = Game.instance.views.GetLayout<LayoutWorkshop>();
				var viewShop = shopWorkshop != null ? shopWorkshop.ViewShop : null;
				var slot = Game.instance.user.ModuleUpgrade;
				// The popup needs three things: a workshop layout with a shop view, a finished
				// module upgrade, and a module that matches the upgrade's uid.
				var gameModule = viewShop != null && slot.Done ? viewShop.FindGameModule((string)slot.Uid) : null;
				if (slot.Done && gameModule != null)
				{
					var mod = Control.Clone(WindowManager.instance.PopupsControls.moduleUpgradePopupPrefab);
					mod.Init(gameModule);
					WindowManager.instance.SetFullScreenWindow(mod);
				}
			}

			protected override Result Update()
			{
				// The machine stops once the module popup, if one was shown, has been closed.
				if (WindowManager.instance.stacksManager.currentLayer == WindowStacksManager.UILayer.None)
					return Result.Stop;

				return Result.Continue;
			}
		}
		#endregion
	}
}
