using System;

namespace Bellanor
{
	public class StateLogin : State
	{
		private ViewLogin _viewLogin;
		private Machine _internalMachine;

		#region State
		protected override void TransitionIn(State previous)
		{
			// Garbage Collect assets from last game state
			UnityEngine.Resources.UnloadUnusedAssets();

			var loginTry =   !(previous is StateSoftReconnect) 
							|| !Game.instance.trySoftReconnect;
			if(loginTry)
			{
				Debug.Assert(Game.instance.serverState == Game.ServerSocketState.Disconnected);

				_viewLogin = Game.instance.views.GetView<ViewLogin>();
				if(_viewLogin == null)
				{
					_viewLogin = Game.instance.views.ViewCreate<ViewLogin>();
				}
				_viewLogin.Reset();
			}

			_internalMachine = new Machine("Login");

			// Init state
			_internalMachine.TransitionTo(new Init(this));
		}

		protected override void TransitionOut(State next)
		{
			_internalMachine.Stop();
			_internalMachine.Dispose();
			_internalMachine = null;

			if(!Game.instance.exiting && _viewLogin != null)
			{
				Game.instance.views.SetOverrideTransitionFadeInView(_viewLogin);
			}
			_viewLogin = null;
		}

		protected override State.Result Update()
		{
			_internalMachine.Update();
			return Result.Continue; 
		}
		#endregion

		public void SetStatus(string text, float progress)
		{
			if(_viewLogin == null)
			{
				return;
			}

			if(progress != 0)
			{
				_viewLogin.EnableSlider(true);
				_viewLogin.SetSliderValue(progress);
				_viewLogin.SetStatusText(text);
			}
			else
			{
				SetStatus(text);
			}
		}

		public void SetStatus(string text)
		{
			if(_viewLogin == null)
			{
				return;
			}

			_viewLogin.EnableSlider(false);
			_viewLogin.SetStatusText(text);
		}

		#region Sub-States

// - 1 - Init
		public class Init : State
		{
			private StateLogin parent;
			public Init(StateLogin parent)
			{
				this.parent = parent;
			}

			protected override void TransitionIn(State previous)
			{
				if(!AuthManager.instance.initialized)
				{
					AuthManager.instance.Init(GotoNextState);
					return;
				}
				else
				{
					GotoNextState();
				}
			}

			void GotoNextState()
			{
				if(Game.instance.relogging)
				{
					Game.instance.relogging = false;
					Machine.TransitionTo(new InitializeLoadingManager(parent));
				}
				else if(Bootstrap.instance.buildSettings.IsDevVersion())
				{
					Machine.TransitionTo(new ShowDevOptions(parent));
				}
				else
				{
					Machine.TransitionTo(new ShowStartOptions(parent));
				}
			}
		}

// - 2A - ShowStartOptions
		public class ShowStartOptions : State
		{
			private StateLogin parent;

			private ControlStartOptions _controlStartOptions;

			public ShowStartOptions(StateLogin parent)
			{
				this.parent = parent;
			}

			static bool _firstStart = true;

			protected override void TransitionIn(State previous)
			{
				bool devMode = false;
				#if UNITY_EDITOR
				devMode = Bootstrap.instance.logSocket;
				#endif

				if(!devMode && _firstStart && AuthManager.instance.GetPreferedAuth() != null && AuthManager.instance.GetPreferedAuth().signedIn && AuthManager.instance.GetPreferedAuth().name != "device")
				{
					Machine.TransitionTo(new InitializeLoadingManager(parent));
				}
				else
				{
					_controlStartOptions = parent._viewLogin.ShowStartOptions();
					_controlStartOptions.onClose += OnControlStartOptionsClose;
				}

				_firstStart = false;
			}

			protected override void TransitionOut(State next)
			{
				if(_controlStartOptions != null)
				{
					_controlStartOptions.onClose -= OnControlStartOptionsClose;
				}
			}

			public void OnControlStartOptionsClose(ControlStartOptions pupup)
			{
				if(pupup.showDevOption)
				{
					Machine.TransitionTo(new ShowDevOptions(parent));
				}
				else
				{
					Machine.TransitionTo(new InitializeLoadingManager(parent));
				}
			}
		}

// - 2B - ShowDevOptions
		public class ShowDevOptions : State
		{
			private StateLogin parent;
			private ControlDevOptions _popup;

			public ShowDevOptions(StateLogin parent)
			{
				DebugConsole.instance.Active = true;
				this.parent = parent;
			}

			protected override void TransitionIn(State previous)
			{
				_popup = parent._viewLogin.ShowControlDevOptions();
				_popup.onClose += OnControlDevOptionsClose;
			}

			protected override void TransitionOut(State next)
			{
				_popup.onClose -= OnControlDevOptionsClose;
				_popup = null;
			}

			void OnControlDevOptionsClose(ControlDevOptions popup)
			{
				Machine.TransitionTo(new InitializeLoadingManager(parent));
			}
		}

		// - 3 - InitializeLoadingManager
		public class InitializeLoadingManager : State
		{
			StateLogin parent;

			public InitializeLoadingManager(StateLogin parent)
			{
				this.parent = parent;
				Analytics.BeginLoading();
			}

			protected override void TransitionIn(State previous)
			{
				LoadingManager.instance.Initialize(string.Format("{0}/", Game.instance.dataServerAddress),
				                                   LoadingQuality.high, Game.instance.clearBundlesCache);
			}

			protected override State.Result Update()
			{
				if(LoadingManager.instance.state == LoadingManager.ManagerState.Initialized)
				{
					return Result.TransitionTo(new ConnectToServer(parent));
				}
				return Result.Continue;
			}
		}

		// - 4 - ConnectToServer
		public class ConnectToServer : State
		{
			private const float TRY_RECONNECT_TIME = 3;

			StateLogin parent;

			private bool tryReconnect;
			private float tryReconnectTimer;

			public ConnectToServer(StateLogin parent)
			{
				this.parent = parent;
				this.parent.SetStatus(Game.instance.text.GetText("connecting"));
			}

			protected override void TransitionIn(State previous)
			{
				if(Game.instance.serverState == Game.ServerSocketState.Connected)
				{
					OnConnected(null, null);
					return;
				}

				Game.instance.OnConnected += OnConnected;
				Game.instance.OnDisconnected += OnDisconnected;

				Game.instance.ServerConnect();
			}

			protected override void TransitionOut(State next)
			{
				Game.instance.OnConnected -= OnConnected;
				Game.instance.OnDisconnected -= OnDisconnected;
			}

			protected override State.Result Update()
			{
				if(tryReconnect)
				{
					tryReconnectTimer += UnityEngine.Time.deltaTime;
					if(tryReconnectTimer > TRY_RECONNECT_TIME)
					{
						tryReconnectTimer = 0;
						tryReconnect = false;
						Debug.Assert(Game.instance.serverState == Game.ServerSocketState.Disconnected);
						Game.instance.ServerConnect();
					}
				}

				return Result.Continue;
			}

			void OnDisconnected(object sender, Game.ServerDisconnectedEvent e)
			{
				tryReconnect = true;
			}

			void OnConnected(object sender, Game.ServerConnectedEvent e)
			{
				Machine.TransitionTo(new AuthState(parent));
			}
		}

		public class AuthState : State
		{
			StateLogin parent;
			public AuthState(StateLogin parent)
			{
				this.parent = parent;
			}

			protected override void TransitionIn(State previous)
			{
				AuthManager.instance.AutoSignin(false, OnAuthenticationResult);
			}

			void OnAuthenticationResult(Auth auth)
			{
				if(auth.signedIn)
				{
					Logger.Log(LogCategory.Authentication, "AuthState signin: {0}", auth.name);

					AuthManager.instance.SetPreferedAuth(auth);
					if(!string.IsNullOrEmpty(auth.authLang))
					{
						Game.instance.ChangeLanguage(auth.authLang, false, false);
					}

					Machine.TransitionTo(new Login(parent));
				}
				else
				{
					AuthManager.instance.Logout(false);
					PopupUtils.OkPopupShow("Shop Heroes", Game.instance.text.GetText("invalid_account"), () =>{Game.instance.ServerDisconnect(true, 0);}, true, true, true, false);
				}
			}
		}

		public class Login : State
		{
			StateLogin parent;

			const string errorInvalidAuth = "invalidAuthType";
			const string errorInvalidUser = "invalidAuthUser";
			const string errorInvalidPassword = "invalidAuthPassword";
			const string errorServerDown = "serverDown";
			const string errorInvalidVersion = "errorInvalidVersion";
			const string errorAccountLocked = "errorAccountLocked";

			public Login(StateLogin parent)
			{
				this.parent = parent;
			}

			protected override void TransitionIn(State previous)
			{
				Game.instance.serverEventDispatcher.AddListener<SignInEvent>(OnSignInEvent, NetworkEventDispatcher.Priority.Normal);
				Game.instance.serverEventDispatcher.AddListener<SignInErrorEvent>(OnSignInErrorEvent, NetworkEventDispatcher.Priority.Normal);
				AuthManager.instance.Login();
				parent.SetStatus(Game.instance.text.GetText("loading_game"));
			}

			protected override void TransitionOut(State next)
			{
				Game.instance.serverEventDispatcher.RemoveListener<SignInEvent>(OnSignInEvent);
				Game.instance.serverEventDispatcher.RemoveListener<SignInErrorEvent>(OnSignInErrorEvent);
			}

			void OnSignInEvent(object sender, NetworkEventDispatcher.EventArgs e)
			{
				var event1 = e.evt as SignInEvent;

				Machine.TransitionTo(new LoadStaticData(parent, event1));
			}

			void OnSignInErrorEvent(object sender, NetworkEventDispatcher.EventArgs e)
			{
				parent.SetStatus(string.Empty);

				var signInError = e.evt as SignInErrorEvent;
				if(signInError.reason == errorServerDown)
				{
					string msgText;
					if(signInError.estimateTime == 0)
					{
						msgText = Game.instance.text.GetText("server_down");
					}
					else
					{
						msgText = string.Format(Game.instance.text.GetText("server_down_back_in_x_min"), signInError.estimateTime);
					}

					PopupUtils.OkPopupShow("Shop Heroes", msgText, OnDlgConnectServerFailed, true, true, true, false);
				}
				else if(signInError.reason == errorInvalidVersion)
				{
					Bootstrap.instance.ShowNewVersionPopup();
				}
				else if(signInError.reason == errorAccountLocked)
				{
					PopupUtils.OkPopupShow("Shop Heroes", Game.instance.text.GetText("account_under_review"), OnDlgConnectServerFailed, true, true, true, false);
				}
				else
				{
					PopupUtils.OkPopupShow("Shop Heroes", Game.instance.text.GetText("invalid_account"), OnDlgLoginFailedClose, true, true, true, false);
				}
			}

			void OnDlgLoginFailedClose()
			{
				AuthManager.instance.SignOut();
				//Error connecting, logout and disconnect
				Game.instance.ServerDisconnect(true, 0);
			}

			void OnDlgConnectServerFailed()
			{
				Game.instance.ServerDisconnect(true, 0);
			}
		}

		public class LoadStaticData : State
		{
			private StateLogin _parent;
			private SignInEvent _signInEvent;

			public LoadStaticData(StateLogin parent, SignInEvent signInEvent)
			{
				_parent = parent;
				_signInEvent = signInEvent;
			}

			protected override void TransitionIn(State previous)
			{
				LoadingManager.instance.LoadStaticData(_signInEvent.serverVersion);
			}

			protected override State.Result Update()
			{
				if(LoadingManager.instance.IsStaticDataLoaded())
				{
					LoadingManager.instance.RequestBundleLevel(0);
					return Result.TransitionTo(new LoadPlayerData(_parent, _signInEvent));
				}
				return Result.Continue; 
			}
		}

		public class LoadPlayerData : State
		{			
			StateLogin parent;
			bool _isLoadingInstall;
			int _totalBundles;
			SignInEvent _signInEvent;

			string _loadingGameText = Game.instance.text.GetText("loading_game");
			string _loadingInstallText = Game.instance.text.GetText("loading_install");
			string _loadingShopText = Game.instance.text.GetText("loading_shop");

			public LoadPlayerData(StateLogin parent, SignInEvent signInEvent)
			{
				this.parent = parent;
				_signInEvent = signInEvent;
				_isLoadingInstall = false;
			}

			protected override void TransitionIn(State previous)
			{
				_signInEvent.BeginAsyncLoading();
			}

			protected override State.Result Update()
			{
				if(_signInEvent != null)
				{
					_signInEvent.Update();
				}
				if(_signInEvent != null && _signInEvent.done)
				{
					_signInEvent = null;

					if(Game.instance.user.Level == 1)
					{
						LoadingManager.instance.ForceLoadAssetBundle("blacksmith_front", typeof(UnityEngine.GameObject));
						LoadingManager.instance.ForceLoadAssetBundle("garreth_front", typeof(UnityEngine.GameObject));
					}
					else
					{
						foreach(var customer in Game.instance.user.Customers)
						{
							if(!customer.isLocked)
							{
								LoadingManager.instance.ForceLoadAssetBundle(string.Format("{0}_front", customer.Uid.value), typeof(UnityEngine.GameObject));
							}
						}

						foreach(var worker in Game.instance.user.Workers)
						{
							if(worker.isUnlocked)
							{
								LoadingManager.instance.ForceLoadAssetBundle(string.Format("{0}_front", worker.data.uid), typeof(UnityEngine.GameObject));
							}
						}

						foreach(var module in Game.instance.user.Modules)
						{
							LoadingManager.instance.ForceLoadAssetBundle(module.Data.uid, typeof(UnityEngine.Sprite));
						}
					}

					LoadingManager.instance.RequestBundleLevel((int)Game.instance.user.Level.value);
					_totalBundles = LoadingManager.instance.GetLoadingBundlesCount();
				}
				else if(LoadingManager.instance.AllRequestedBundleLoaded() && _signInEvent == null)
				{
					parent.SetStatus(_loadingShopText);
					Game.instance.gameMachine.TransitionTo<StatePlay>();
				}
				else
				{
					switch(LoadingManager.instance.state)
					{
					case LoadingManager.ManagerState.LoadingFat:
						parent.SetStatus(_loadingGameText);
						break;
					case LoadingManager.ManagerState.Initialized:
						if(_totalBundles != 0 && (LoadingManager.instance.isDownloadingBundle || _isLoadingInstall))
						{
							_isLoadingInstall = true;

							var currentBundleLoaded = _totalBundles - LoadingManager.instance.GetLoadingBundlesCount();

							var bundlePercentage = 1.0f / (float)_totalBundles;
							var bundlesPercentage = bundlePercentage * currentBundleLoaded;
							var currentBundlePercentage = LoadingManager.instance.loadingBundleProgress * bundlePercentage;
							float progress = bundlesPercentage + currentBundlePercentage;
							if(Bootstrap.instance.buildSettings.IsDevVersion() && LoadingManager.instance.loadingBundle != null)
							{
								parent.SetStatus(string.Format("{0} - {1}", _loadingInstallText, LoadingManager.instance.loadingBundle.name), progress);
							}
							else
							{
								parent.SetStatus(_loadingInstallText, progress);
							}
						}
						else
						{
							if(Bootstrap.instance.buildSettings.IsDevVersion() && LoadingManager.instance.loadingBundle != null)
							{
								parent.SetStatus(string.Format("{0} - {1}", _loadingGameText, LoadingManager.instance.loadingBundle.name));
							}
							else
							{
								parent.SetStatus(_loadingGameText);
							}
						}
						break;
					}
				}
				return Result.Continue; 
			}

			private void OnLoadingManagerShutdown()
			{
				Game.instance.ServerDisconnect(false, 0);
			}
		}
		#endregion
	}
}
