/*
 * Owns the set of authentication providers and drives them through one asynchronous operation at a
 * time. Init registers the providers, then initializes them one by one, trying a silent sign-in on
 * each that came up, before calling back. The preferred provider name is kept in the game cookie.
 * AutoSignin picks that provider (or dev), signs it in and makes it userAuth; Login then sends an
 * Authorize command built from it and reports the outcome back through OnLogin. Link and UnLink
 * send account commands for a provider, and single callback fields plus OperationInProgress track
 * what is pending.
 */
namespace Bellanor
{
	using System.Collections.Generic;

	public class AuthManager : UnityEngine.MonoBehaviour
	{
		public const string COOKIE_CURRENT_TYPE = "loginTypeName";

		Dictionary<string, Auth>		_nameToAuth					= new Dictionary<string, Auth> ();
		List<Auth>						_auths						= new List<Auth> ();
		/// <summary>
		/// Provider being initialized, linked or unlinked. It is set for the whole operation and
		/// cleared on completion, which is why Link and UnLink assert it is null.
		/// </summary>
		Auth							_asyncAuth					= null;
		/// <summary>
		/// Providers still to initialize during Init; null when no init is running.
		/// </summary>
		List<Auth>						_asyncAuthList				= null;
		System.Action					_asyncAction				= null;
		/// <summary>
		/// Callback for AutoSignin, cleared in SigninCallback before being invoked.
		/// </summary>
		System.Action<Auth>				_asyncAuthAction			= null;
		System.Action<Auth.LinkResult>	_asyncLinkAction			= null;
		System.Action<Auth.UnlinkResult> _asyncUnLinkAction			= null;

		/// <summary>
		/// One command object is shared by Login, Link and UnLink. Each adds its response handler
		/// before sending and removes it on the reply, so only one of them may be awaiting a reply.
		/// </summary>
		ServerCommand					_command					= new ServerCommand ();

		public static AuthManager instance
		{
			get;
			private set;
		}

		public bool initialized
		{
			get;
			private set;
		}
		
		public IEnumerable<Auth> Auths
		{
			get
			{
				return _auths;
			}
		}

		public Auth userAuth
		{
			get;
			private set;
		}

		void ResetUserAuth()
		{
			userAuth = null;
		}

		public void Awake()
		{
			Debug.Assert (instance == null, "AuthManager already exist");
			instance = this;
		}

		public void Shutdown()
		{
			instance = null;
		}

		public bool IsLinkedToSecureAuth(User user)
		{
			// True as soon as any provider flagged secure reports the user as linked.
			foreach (var auth in _auths)
			{
				if (auth.secure && auth.IsLinked(user))
				{
					return true;
				}
			}

			return false;
		}

		public void Init(System.Action onInitComplete)
		{
			// Providers are initialized in this registration order. Registering a name twice
			// throws from Dictionary.Add, so Init must not run again without DeInit in between.
			RegisterAuth (new AuthFacebook());
			RegisterAuth (new AuthAndroid());
			RegisterAuth (new AuthDeviceId());
			RegisterAuth (new AuthDev());
			Debug.Assert (_asyncAuthList == null && _asyncAction == null && _asyncAuth == null, "async already in progress");
			_asyncAction = onInitComplete;
			_asyncAuthList = new List<Auth> (_auths);
			AsyncInitAuth ();
		}

		void AsyncInitAuth()
		{
			// Called once at the start and again after each provider finishes, so providers are
			// handled strictly one after another. On an empty queue it logs every provider's
			// state, marks the manager initialized and clears the async fields. Only then does it
			// call the stored callback, which may therefore start another operation.
			if (_asyncAuthList.Count == 0)
			{
				foreach (var auth in _auths)
				{
					Logger.Log (LogCategory.Authentication, "{0} Initialized: {1} {2}", auth.name, auth.initialized, auth.status);
				}

				initialized = true;
				var action = _asyncAction;
				_asyncAction = null;
				_asyncAuthList = null;
				_asyncAuth = null;
				action();
			}
			else
			{
				_asyncAuth = _asyncAuthList[0];
				_asyncAuthList.RemoveAt(0);
				Logger.Log (LogCategory.Authentication, "Initializing auths: {0}", _asyncAuth.name);
				_asyncAuth.Init (AsyncInitTrySilentSignin);
			}
		}

		void AsyncInitTrySilentSignin ()
		{
			// A provider that failed to initialize is skipped without a sign-in attempt. Otherwise
			// a silent sign-in is tried, and the next provider follows whatever its outcome.
			if (_asyncAuth.initialized)
			{
				_asyncAuth.SignIn (true, AsyncInitAuth);
			}
			else
			{
				AsyncInitAuth ();
			}
		}

		void RegisterAuth(Auth auth)
		{
			// The dictionary gives lookup by name, and the list keeps registration order for
			// iteration.
			_nameToAuth.Add (auth.name, auth);
			_auths.Add(auth);
		}

		public void DeInit()
		{
			// Signs out the signed-in providers and shuts them all down, then empties the registry
			// so Init can register fresh instances.
			Debug.Assert(_asyncAction == null, "operation in progress");

			foreach (var auth in _auths)
			{
				if (auth.signedIn)
				{
					auth.SignOut();
				}

				auth.Shutdown();
			}

			_auths.Clear();
			_nameToAuth.Clear();

			initialized = false;
		}

		public Auth GetDefaultAuth()
		{
			return GetAuth("dev");
		}

		public void AutoSignin(bool silent, System.Action<Auth> callback)
		{
			// Falls back to the dev provider when the cookie names no known provider; the callback
			// gets null only if dev is missing too.
			userAuth = GetPreferedAuth();

			if (userAuth == null)
			{
				userAuth = GetDefaultAuth();
			}

			if (userAuth == null)
			{
				Logger.Log(LogCategory.Authentication, "auth not found, cannot signin");
				callback(null);
				return;
			}

			Logger.Log(LogCategory.Authentication, "AuthManager try to signin user: {0}", userAuth.name);
			Debug.Assert (userAuth != null, "async op in progress");
			Debug.Assert (_asyncAuthAction == null, "async op in progress");

			// An already signed-in provider answers at once without storing the callback.
			if (userAuth.signedIn)
			{
				callback(userAuth);
			}
			else
			{
				_asyncAuthAction = callback;
				userAuth.SignIn(silent, SigninCallback);
			}
		}

		void SigninCallback()
		{
			// The field is cleared before the call so the callback may start another AutoSignin.
			var cb = _asyncAuthAction;
			_asyncAuthAction = null;
			cb(userAuth);
		}

		/// <summary>
		/// Reset the current preferred login authentification
		/// </summary>
		public void ResetPreferedAuth()
		{
			// Storing an empty name makes GetPreferedAuth find no provider.
			Game.instance.gameCookie.SetString(COOKIE_CURRENT_TYPE, string.Empty);
			Game.instance.gameCookie.Flush();
		}

		/// <summary>
		/// Set the authentification to auth
		/// </summary>
		public void SetPreferedAuth(Auth auth)
		{
			if (auth != null)
			{
				Game.instance.gameCookie.SetString(COOKIE_CURRENT_TYPE, auth.name);
				Game.instance.gameCookie.Flush();
			}
			else
			{
				ResetPreferedAuth();
			}
		}

		public void SetPreferedAuth(string name)
		{
			// An unknown name gives null from GetAuth, which resets the preference.
			var auth = GetAuth(name);
			SetPreferedAuth(auth);
		}

		public void AutoSetPreferedAuth(System.Action callback)
		{
			// Keeps a preferred provider that is already signed in. Otherwise googleplay is
			// preferred, with an interactive sign-in tried when it is not signed in, and device is
			// used if that fails. The callback runs once on each path, after the preference is
			// stored.
			var pa = instance.GetPreferedAuth();

			if (pa != null && pa.signedIn)
			{
				callback();
				return;
			}

			var gp = GetAuth("googleplay");

			if (gp.signedIn)
			{
				SetPreferedAuth(gp);
			}
			else
			{
				gp.SignIn(false, () => {
					if (gp.signedIn)
					{
						SetPreferedAuth(gp);
					}
					else
					{
						SetPreferedAuth(GetAuth("device"));
					}

					callback();
				});
				return;
			}

			callback();
		}

		/// <summary>
		/// Get the current preferred login authentification
		/// </summary>
		public Auth GetPreferedAuth()
		{
			return GetAuth(Game.instance.gameCookie.GetString(COOKIE_CURRENT_TYPE, string.Empty));
		}

		public void Login()
		{
			// Requires a signed-in userAuth, so AutoSignin must succeed first. The common fields
			// are added before the provider's own, so a provider adding one of these keys again
			// would throw from Dictionary.Add.
			Debug.Assert (userAuth != null && userAuth.signedIn);
			var serverParams = new Dictionary<string, object> ();
			serverParams.Add ("command", "Authorize");
			serverParams.Add ("authType", userAuth.name);
			serverParams.Add ("version", Bootstrap.instance.buildSettings.GetVersion());
			serverParams.Add ("os", UnityEngine.SystemInfo.operatingSystem);
			serverParams.Add ("device", UnityEngine.SystemInfo.deviceModel);
			serverParams.Add ("platform", LoadingUtils.GetTarget(UnityEngine.Application.platform).ToString ());
			userAuth.GetCommandParams (serverParams);
			_command.onServerResponseEvent += OnLoginResult;
			_command.Send (serverParams);
		}

		void OnLoginResult()
		{
			_command.onServerResponseEvent -= OnLoginResult;

			// Success is recognized only by a SignInEvent in the response; anything else,
			// including no event, reports failure to the provider.
			if (_command.GetResponseEvent<SignInEvent> () != null)
			{
				userAuth.OnLogin (true);
			}
			else
			{
				userAuth.OnLogin (false);
			}
		}

		public void Link(Auth auth, System.Action<Auth.LinkResult> callback)
		{
			Debug.Assert (_asyncAuth == null && _asyncLinkAction == null, "async op in progress");
			_asyncLinkAction = callback;
			_asyncAuth = auth;

			// Providers that are not linkable or not signed in are rejected without contacting the
			// server. The callback runs in every case through LinkDone.
			if (!_asyncAuth.linkable)
			{
				LinkDone (Auth.LinkResult.NoLinkable);
			}
			else if (!_asyncAuth.signedIn)
			{
				LinkDone (Auth.LinkResult.NotSignIn);
			}
			else
			{
				_command.onServerResponseEvent += OnServerLinkResponseEvent;
				var serverParams = new Dictionary<string, object> ();
				serverParams.Add ("command", "LinkAccount");
				serverParams.Add ("authType", _asyncAuth.name);
				_asyncAuth.GetCommandParams (serverParams);
				_command.Send (serverParams);
			}
		}

		void OnServerLinkResponseEvent()
		{
			_command.onServerResponseEvent -= OnServerLinkResponseEvent;
			var resultEvent = _command.GetResponseEvent<LinkAccountResultEvent> ();	

			if (resultEvent != null)
			{
				// alreadyLinked maps to Linked and linkFailed to Failed. Any other result string
				// counts as Success, while a missing event counts as Cancelled.
				if (resultEvent.result == "alreadyLinked")
				{
					LinkDone (Auth.LinkResult.Linked);
				}
				else if (resultEvent.result == "linkFailed")
				{
					LinkDone(Auth.LinkResult.Failed);
				}
				else
				{
					LinkDone (Auth.LinkResult.Success);
				}
			}
			else
			{
				LinkDone(Auth.LinkResult.Cancelled);
			}
		}

		void LinkDone(Auth.LinkResult result)
		{
			// State is cleared before the invoke so the callback can start another operation.
			var action = _asyncLinkAction;
			_asyncLinkAction = null;
			_asyncAuth = null;
			action (result);
		}

		public void UnLink(Auth auth, System.Action<Auth.UnlinkResult> callback)
		{
			Debug.Assert (_asyncAuth == null && _asyncUnLinkAction == null, "async op in progress");
			_asyncUnLinkAction = callback;
			_asyncAuth = auth;

			// Providers that are not unlinkable and providers that are not signed in both give the
			// same Error result.
			if (!_asyncAuth.unlinkable || !_asyncAuth.signedIn)
			{
				UnLinkDone (Auth.UnlinkResult.Error);
			}
			else
			{
				_command.onServerResponseEvent += OnServerUnLinkAccount;
				var serverParams = new Dictionary<string, object> ();
				serverParams.Add ("command", "UnLinkAccount");
				serverParams.Add ("authType", _asyncAuth.name);
				_asyncAuth.GetCommandParams (serverParams);
				_command.Send (serverParams);
			}
		}

		void OnServerUnLinkAccount()
		{
			_command.onServerResponseEvent -= OnServerUnLinkAccount;
			var resultEvent = _command.GetResponseEvent<UnLinkAccountResultEvent> ();	

			// Only the exact result "unlinked" counts as success.
			if (resultEvent != null && !string.IsNullOrEmpty(resultEvent.result) && resultEvent.result == "unlinked")
			{
				UnLinkDone (Auth.UnlinkResult.Success);
			}
			else
			{
				UnLinkDone(Auth.UnlinkResult.Error);
			}
		}

		void UnLinkDone(Auth.UnlinkResult result)
		{
			var action = _asyncUnLinkAction;
			_asyncUnLinkAction = null;
			_asyncAuth = null;
			action (result);
		}

		public Auth GetAuth(string name)
		{
			Auth auth;

			// Unknown names give null; a null name throws from TryGetValue.
			if (_nameToAuth.TryGetValue(name, out auth))
			{
				return auth;
			}
			else
			{
				return null;
			}
		}

		public void SignOut()
		{
			// Unlike Logout, this calls SignOut on every provider, signed in or not, and always
			// returns to the login screen.
			foreach (var auth in _auths)
			{
				auth.SignOut();
			}

			userAuth = null;
			ResetPreferedAuth();
			Game.instance.GotoLoginScreen();
		}

		public void Relog(Auth auth)
		{
			// silent we need to signoff from other auth
			foreach (var other in _auths)
			{
				if (other != auth)
				{
					other.SignOut();
				}
			}

			// if the user is forced to login always reset the auth
			ResetUserAuth();

			if (auth != null)
			{
				SetPreferedAuth(auth);
			}
			else
			{
				ResetPreferedAuth();
			}

			// reboot
			Game.instance.Relog();
		}

		public void Logout(bool reboot)
		{
			foreach (var auth in _auths)
			{
				if (auth.signedIn)
				{
					auth.SignOut();
				}
			}

			ResetPreferedAuth();
			ResetUserAuth();

			// The preference and userAuth are cleared whatever reboot is; reboot only decides
			// whether the login screen is shown.
			if (reboot)
			{
				Game.instance.GotoLoginScreen();
			}
		}

		public bool OperationInProgress()
		{
			// True while any async field is set, while the shared command awaits a reply, or while
			// any provider reports its own operation.
			if (_asyncAuthList != null || _asyncAction != null || _asyncAuthAction != null || _asyncAuth != null || _asyncLinkAction != null || _asyncUnLinkAction != null)
			{
				return true;
			}

			if (_command.isInCall)
			{
				return true;
			}

			foreach (var auth in _auths)
			{
				if (auth.OperationInProgress())
				{
					return true;
				}
			}

			return false;
		}

		#region DEBUG

		public void ToggleDebugDialog()
		{
			_showDebugDialog = !_showDebugDialog;
		}

		UnityEngine.Rect	_debugWindowRect;
		float				_w;
		bool				_showDebugDialog			= false;
		
		void OnGUI()
		{
			if (_showDebugDialog)
			{
				// The window is the screen minus a border of one eighth of the width on each side,
				// with half the screen height. _w is one eighth of the inner width less 5 and
				// serves as the column unit. Example: a 1600-pixel screen gives a border of 200, a
				// window width of 1200 and _w of 145.
				var border = UnityEngine.Screen.width / 8;
				_w = (UnityEngine.Screen.width - 2.0f * border) / 8.0f - 5.0f;

				_debugWindowRect = new UnityEngine.Rect(border, border, UnityEngine.Screen.width - 2.0f * border, UnityEngine.Screen.height / 2);
				UnityEngine.GUI.skin.label.normal.textColor = UnityEngine.Color.white;
				
				// Players on Android or iOS outside the editor get size 20 text; all others get
				// 10.
				if (!UnityEngine.Application.isEditor && (UnityEngine.Application.platform == UnityEngine.RuntimePlatform.Android || UnityEngine.Application.platform == UnityEngine.RuntimePlatform.IPhonePlayer))
				{
					UnityEngine.GUI.skin.toggle.fontSize = UnityEngine.GUI.skin.label.fontSize = 20;
				}
				else
				{
					UnityEngine.GUI.skin.toggle.fontSize = UnityEngine.GUI.skin.label.fontSize = 10;
				}
				
				_debugWindowRect = UnityEngine.GUI.Window(123452, _debugWindowRect, GUIWindow, "AuthManager");
			}
		}

		/// <summary>
		/// Label of the debug-started operation in flight. While it is set the window shows only
		/// that label instead of the controls, and the Debug callbacks clear it.
		/// </summary>
		string				_debugAsync;

		void DebugAsyncOperation()
		{
			_debugAsync = null;
		}

		void DebugAsyncLinkOperation(Auth.LinkResult result)
		{
			_debugAsync = null;
		}

		void GUIWindow(int windowID)
		{
			// Lists each provider with its init, sign-in, link and userAuth state. When signed in
			// it offers signout, link (if linkable and not yet linked) and invite (if friend);
			// otherwise it offers a normal or silent sign-in.
			if (_showDebugDialog)
			{
				UnityEngine.GUILayout.BeginVertical();

				if (_debugAsync != null)
				{
					UnityEngine.GUILayout.Label("async: " + _debugAsync, UnityEngine.GUILayout.Width(_w * 8.0f));
				}
				else
				{
					UnityEngine.GUILayout.BeginHorizontal();

					if (initialized)
					{
						if (UnityEngine.GUILayout.Button("deinit", UnityEngine.GUILayout.Width(_w * 2.0f)))
						{
							DeInit();
						}

						if (UnityEngine.GUILayout.Button("logout", UnityEngine.GUILayout.Width(_w * 2.0f)))
						{
							_showDebugDialog = false;
							Logout(true);
						}
					}
					else
					{
						if (UnityEngine.GUILayout.Button("init", UnityEngine.GUILayout.Width(_w * 2.0f)))
						{
							_debugAsync = "init";
							Init(DebugAsyncOperation);
						}
					}

					UnityEngine.GUILayout.EndVertical();

					UnityEngine.GUILayout.BeginHorizontal();
					UnityEngine.GUILayout.Label("Auth", UnityEngine.GUILayout.Width(_w));
					UnityEngine.GUILayout.Label("Init", UnityEngine.GUILayout.Width(_w));
					UnityEngine.GUILayout.Label("Signed", UnityEngine.GUILayout.Width(_w));
					UnityEngine.GUILayout.Label("Linked", UnityEngine.GUILayout.Width(_w));
					UnityEngine.GUILayout.Label("Logged", UnityEngine.GUILayout.Width(_w));
					UnityEngine.GUILayout.EndHorizontal();

					foreach (var auth in _auths)
					{
						UnityEngine.GUILayout.BeginHorizontal();
						UnityEngine.GUILayout.Label (auth.name, UnityEngine.GUILayout.Width (_w));
						UnityEngine.GUILayout.Label (auth.initialized.ToString (), UnityEngine.GUILayout.Width (_w));
						UnityEngine.GUILayout.Label (auth.signedIn.ToString (), UnityEngine.GUILayout.Width (_w));
						bool linked = false;

						if (Game.instance != null && Game.instance.user != null)
						{
							linked = auth.IsLinked(Game.instance.user);
						}

						UnityEngine.GUILayout.Label (linked.ToString (), UnityEngine.GUILayout.Width (_w));
						UnityEngine.GUILayout.Label ((userAuth == auth).ToString (), UnityEngine.GUILayout.Width (_w));

						if (auth.initialized)
						{
							if (auth.signedIn)
							{
								if (UnityEngine.GUILayout.Button ("signout", UnityEngine.GUILayout.Width (_w)))
								{
									auth.SignOut();
								}

								if (auth.linkable)
								{
									if (Game.instance != null && Game.instance.user != null)
									{
										if (!auth.IsLinked(Game.instance.user))
										{
											if (UnityEngine.GUILayout.Button("link", UnityEngine.GUILayout.Width(_w)))
											{
												_showDebugDialog = false;
												Link(auth, DebugAsyncLinkOperation);
											}
										}
									}
								}

								if (auth.friend && UnityEngine.GUILayout.Button ("invite", UnityEngine.GUILayout.Width (_w)))
								{
									auth.InviteFriend();
								}
							}
							else
							{
								if (UnityEngine.GUILayout.Button ("signin", UnityEngine.GUILayout.Width (_w)))
								{
									_debugAsync = "signin " + auth.name;
									auth.SignIn(false, DebugAsyncOperation);
								}

								if (UnityEngine.GUILayout.Button ("silent", UnityEngine.GUILayout.Width (_w)))
								{
									_debugAsync = "signin " + auth.name;
									auth.SignIn(true, DebugAsyncOperation);
								}
							}
						}

						UnityEngine.GUILayout.EndHorizontal();

						if (auth.signedIn)
						{
							UnityEngine.GUILayout.BeginHorizontal();
							UnityEngine.GUILayout.Label(string.Format("  |-> user: {0} id: {1} email: {2} lang: {3}", auth.authUser, auth.authId, auth.authEmail, auth.authLang), UnityEngine.GUILayout.Width(_w * 8.0f));
							UnityEngine.GUILayout.EndHorizontal();
						}

						if (!string.IsNullOrEmpty(auth.status))
						{
							UnityEngine.GUILayout.BeginHorizontal();
							UnityEngine.GUILayout.Label(string.Format("  |-> status: {0}", auth.status), UnityEngine.GUILayout.Width(_w * 8.0f));
							UnityEngine.GUILayout.EndHorizontal();
						}
					}
				}

				UnityEngine.GUILayout.EndVertical();
				UnityEngine.GUI.DragWindow (new UnityEngine.Rect(0.0f, 0.0f, 10000.0f, 10000.0f));
			}
		}

		#endregion
	}
}
