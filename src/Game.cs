/*
 * Holds the single game instance, which wires the scene managers, static and text data, the game
 * state machine and the websocket connection to the game server. Init builds it and registers
 * ServerUpdate and UpdateFsm with a scheduler that Update drives each frame; Shutdown disposes it.
 * Socket handlers push incoming messages and connect or disconnect statuses into locked queues,
 * and ServerUpdate drains them on the update path, executing and dispatching network events.
 * Outgoing messages are queued by ServerSend and sent one at a time, each only after a reply
 * without an isLoop key acknowledges the previous one. A lost connection either moves the state
 * machine to a soft reconnect or tears down the user and UI and returns to login.
 */
using System;

using System.Xml.Serialization;
using System.IO;

using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using MiniJSON;

using Bellanor;
namespace Bellanor
{
	/// <summary>
	/// Pseudo-singleton: Init stores the one live instance in _instance and Shutdown clears it, so
	/// instance is null outside that window and static helpers such as Destroy have to allow for
	/// that.
	/// </summary>
	public class Game : Disposable
	{
		/// <summary>
		/// Starting value for both the send and acknowledge counters; ServerSend also returns it
		/// when the socket is not Connected.
		/// </summary>
		public const int webSocketInvalidId = -1;
		public const string WS_GAME_SERVER = "wss://game-server.example";
		public const string WS_DEFAULT_SERVER = "wss://game-server.example";
		public const string CHEAT_PROMO_CODE = "<promo-code>";

		private static Game _instance = null;
		
		// Scheduler infos
		private Scheduler _gameScheduler = null;
		
		// frame rate and delta time
        private int _frame = 0;
        private float _deltaTime = 0;
		
		// user infos
		private User _user = null;
		private User _visitingUser = null;
		
		// game states
		private bool _exiting = false;
		/// <summary>
		/// Raised only during Shutdown and ShutDownGameAndUser, so objects passed to Destroy are
		/// removed at once rather than at the end of the frame.
		/// </summary>
		private bool _destroyImmediate = false;
		
		// static data
		private StaticData _data = null;
		private TextData _text = null;

		// game state machine
		private Machine _gameMachine = null;

		// Managers
        private ViewManager _views = null;
		private AssetManager _assets = null;
        private PersistentDataManager _persistentData = null;
        private FxManager _fxManager = null;
        private SettingsManager _settingsManager = null;
        private SoundManager _soundManager = null;
        private InputManager _inputManager = null;
        private StartUpManager _startUpManager = null;
        private Formulas _formulas = null;
        private InfoPanel _infoPanel = null;
		Payments _paymentsManager;
		AdNetworks _adNetworksManager;
        
        private string _defaultLanguage = "en";
		private string _currentLanguage = null;
        
		private Cookie _gameCookie = new Cookie();

        public event EventHandler<ServerConnectedEvent> OnConnected;
        public event EventHandler<ServerDisconnectedEvent> OnDisconnected;
       
		// Server packets
		private WebSocket _serverSocket = null;
		/// <summary>
		/// 1000 is the WebSocket normal-closure code; the rest lie in the 4000–4999 range the
		/// protocol leaves to applications. InternalOnDisconnected reads code, previousState and
		/// volontary to choose between soft reconnect and full teardown.
		/// </summary>
		public class ServerDisconnectedEvent : EventArgs
		{
			public static ushort DISCONNECTED_NORMAL = 1000;
			public static ushort DISCONNECTED_SHUTDOWN = 4001;
			public static ushort DISCONNECTED_DUPLICATE = 4002;
			public static ushort DISCONNECTED_ACCOUNT_LOCKED = 4003;
			public static ushort DISCONNECTED_ACCOUNT_BANNED = 4004;
			public static ushort DISCONNECTED_TIMEOUT = 4005;

			public static ushort DISCONNECTED_SETTING_FILE_ERROR = 4100;
			public static ushort DISCONNECTED_STATIC_DATA_ERROR = 4101;
			public static ushort DISCONNECTED_STATIC_DATA_CODE_CRC_ERROR = 4102;
			public static ushort DISCONNECTED_FAT_ERROR = 4104;
			public static ushort DISCONNECTED_BUNDLE_ERROR = 4105;

			public static ushort DISCONNECTED_WHILE_PLAYING = 4200;

			public ServerDisconnectedEvent(ServerSocketState previousState, ushort code, bool volontary)
			{
				this.previousState = previousState;
				this.code = code;
				this.volontary = volontary;
			}

            /// <summary>
            /// State the connection was in when it closed, captured by ServertDisconnected before
            /// it resets to Disconnected; Disconnecting means the client itself asked to close.
            /// </summary>
            public ServerSocketState previousState { get; private set; }
            public ushort code { get; private set; }
			public bool volontary { get; private set; }
		}
		
		public class ServerConnectedEvent : EventArgs
		{
			public ServerConnectedEvent()
			{
			}
		}
		
        public enum ServerSocketState
        {
            Connecting,
            Connected,
            Disconnecting,
            Disconnected
        }
		
		private ServerSocketState _serverState = ServerSocketState.Disconnected;
		private string _serverSocketAddress = null;
		/// <summary>
		/// Messages from ServerSocketOnMessage, guarded by _serverReceivedDataLock because the
		/// socket handlers enqueue while ServerUpdate dequeues.
		/// </summary>
		private Queue<WebSocketSharp.MessageEventArgs> _serverReceivedData = new Queue<WebSocketSharp.MessageEventArgs>();
		private object _serverReceivedDataLock = new object();
		/// <summary>
		/// Outgoing strings waiting their turn; ServerProcessSendedEvent sends at most one per
		/// update and only while _serverBusy is false.
		/// </summary>
		private Queue<string> _ServerSendedData = new Queue<string>();

		// Manage server sequential update
		private Queue<SequentialNetworkEvent> _sequentialNetworkEvents = new Queue<SequentialNetworkEvent>();

		/// <summary>
		/// Head of the sequential queue that has already been dispatched, so an event that keeps
		/// returning Continue across updates is executed each time but dispatched only once.
		/// </summary>
		private SequentialNetworkEvent _lastSequentialNetworkEvent = null;

		private void EnqueueServerReceivedData(WebSocketSharp.MessageEventArgs args)
		{
			lock (_serverReceivedDataLock)
			{
				_serverReceivedData.Enqueue(args);
			}
		}
		
		/// <summary>
		/// Returns false and sets args to null when the queue is empty, which lets callers loop
		/// with while until it drains.
		/// </summary>
		private bool DequeueServerReceivedData(ref WebSocketSharp.MessageEventArgs args)
		{
			lock (_serverReceivedDataLock)
			{
				if (_serverReceivedData.Count > 0)
				{
					args = _serverReceivedData.Dequeue();
					return true;
				}
                
				args = null;
			}
			return false;
		}
		
		private void ClearServerReceivedData()
		{
			lock (_serverReceivedDataLock)
			{
				_serverReceivedData.Clear();
			}
		}

		// webSocket states events queue
		private Queue<EventArgs> _webSocketStatusQueue = new Queue<EventArgs>();
		private object _webSocketStatusQueueLock = new object();
		/// <summary>
		/// Connect and disconnect statuses get their own locked queue so that OnConnected and
		/// OnDisconnected fire from ServerUpdate rather than from inside the socket handler.
		/// </summary>
		private void EnqueueWebSocketStatus(EventArgs args)
		{
            lock (_webSocketStatusQueueLock)
            {
                _webSocketStatusQueue.Enqueue(args);
            }
        }
		
		private bool DequeueWebSocketStatus(ref EventArgs args)
		{
            lock (_webSocketStatusQueueLock)
            {
                if (_webSocketStatusQueue.Count > 0)
                {
                    args = _webSocketStatusQueue.Dequeue();
                    return true;
                }
                
                args = null;
            }
            return false;
        }
		
		// server event
		private NetworkEventDispatcher _serverEventDispatcher = new NetworkEventDispatcher();

		/// <summary>
		/// Every executed event goes to Dispatch on this field, so after a replacement later
		/// dispatches reach only the new dispatcher.
		/// </summary>
		public NetworkEventDispatcher serverEventDispatcher
		{
			set
			{
				_serverEventDispatcher = value;
			}

			get
			{
				return _serverEventDispatcher;
			}
		}
		// message index (number of message pushed since last server restart).
		// Reset on every server disconnection
		private int _webSocketSendId = Game.webSocketInvalidId;
        /// <summary>
        /// Counts replies without an isLoop key. Both counters restart at -1 in ServerConnect, so
        /// the first send returns 0 and the first acknowledging reply raises this to 0.
        /// </summary>
        private int _webSocketAckdId = Game.webSocketInvalidId;
        /// <summary>
        /// True from the moment a message is written to the socket until an acknowledging reply
        /// arrives; cleared on connect and in ShutDownGameAndUser.
        /// </summary>
        private bool _serverBusy = false;

		/// <summary>
		/// When false, ServerUpdate neither reads received messages nor sends queued ones. The
		/// receive loop also checks it before each message, so an event handler can pause the rest
		/// of the queue.
		/// </summary>
		private bool _serverProcessMessage = true; //block the incomming network data
		public bool ServerProcessMessage
		{
			set
			{
				this._serverProcessMessage = value;
			}

			get
			{
				return this._serverProcessMessage;
			}
		}

		/// <summary>
		/// Raised with the new ack id and every event built from that reply, including sequential
		/// ones that have not run yet.
		/// </summary>
		public event Action<int, List<INetworkEvent>>  onWebSocketAcknowledged;
		private string _wsServerAddress = WS_GAME_SERVER;
		/// <summary>
		/// DATA_DEFAULT_SERVER reads Bootstrap.instance, so a Game can only be constructed once the
		/// Bootstrap instance exists.
		/// </summary>
		private string _dataServerAddress = DATA_DEFAULT_SERVER;
		private string _serverVersion = null;
	    private bool _allowCheats = false; 

		/// <summary>
		/// Runs inside Init before _instance is assigned, so nothing reached from here may go
		/// through Game.instance.
		/// </summary>
		public Game()
		{
            this.LoadDefaultLanguage();
            _gameMachine = new Machine("Game");
            _gameMachine.logEnable = true;
		}
		
		// created once (at game start), destroyed once (at game end)
		public static Game instance
		{
			get
			{
				return _instance;
			}
		}
		
		public Scheduler gameScheduler
		{
			get
			{
				return _gameScheduler;
			}
		}
		
		// current frame (total game play frame count)
		public int frame
		{
			get
			{
				return _frame;
			}
		}
		
		public float deltaTime
		{
			get
			{
				return _deltaTime;
			}
		}
		
		// the current logged in user record
		public User user
		{
			get
			{
				return _user;
			}
		}
		
		// the current visiting user
		public User visitingUser
		{
			get
			{
				return _visitingUser;
			}
		}

		public InventoryItemProxy currentChestOpening { get; set; }

        public bool visiting
		{
			get { return _visitingUser != null; }
		}

        /// <summary>
        /// Returns the visited user while a visit is active, otherwise the logged-in user.
        /// </summary>
        public User currentShopUser
        {
            get
            {
                if (_visitingUser != null)
                {
                    return _visitingUser;
                }
                return _user;
            }
        }
		
		// is game play ending ?
        public bool exiting
		{
			get { return _exiting; }
		}
		
		// static game data
        public StaticData data
		{
			get{ return _data; }
		}
		
        public TextData text
		{
			get{ return _text; }
		}
		
		// game state machine
        public Machine gameMachine
		{
			get{ return _gameMachine; }
		}

		/** 
		 * the game logic manager
		 */
		
		// the chat manager
		public Chat chat { get; set; }

		public ViewManager views
		{
            get { return _views; }
		}
		
		public Cookie gameCookie
		{
			get{ return _gameCookie; }
		}
		
		public AssetManager assets
		{
			get{ return _assets; }
		}

		public RecentUnlockManager recentUnlockManager { get; set; }
		
		public PersistentDataManager persistentData
		{
            get { return _persistentData; }
		}
		
		public FxManager fxManager
		{
            get { return _fxManager; }
		}
		
		public SettingsManager settingsManager
		{
            get { return _settingsManager; }
		}
		
		public SoundManager soundManager
		{
            get { return _soundManager; }
        }
		
		public InputManager inputManager
		{
            get { return _inputManager; }
		}
		
		public StartUpManager startUpManager
		{
            get { return _startUpManager; }
		}
		
		public Formulas formulas
		{
            get { return _formulas; }
        }

		public InfoPanel infoPanel
		{
            get { return _infoPanel; }
        }

        public PlayerHudControl playerHud { get; set; }
        public object[] detailsArray { get; set; }
        public bool inSequentialEvents
        {
            get { return _sequentialNetworkEvents.Count > 0; }
        }

        public Payments paymentsManager
        {
            get { return _paymentsManager; }
        }

        public AdNetworks adNetworksManager
        {
            get { return _adNetworksManager; }
        }

        public string ServerVersion
        {
            set
            {
                _serverVersion = value;
            }

            get
            {
                return _serverVersion;
            }
        }

        /// <summary>
        /// Treated as a dev server when no version has been set or when the version ends in .00000.
        /// </summary>
        public bool ServerIsDevVersion
        {
            get { return _serverVersion == null || _serverVersion.EndsWith(".00000"); }
        }

		/// <summary>
		/// Depends only on the local build settings, not on ServerVersion.
		/// </summary>
		public static bool IsFinalVersion()
		{
            return !Bootstrap.instance.buildSettings.IsDevVersion();
		}

		#region GameLifeCyle
		
		/** 
		 * Constructor
		 */
		public static void Init()
		{
			Logger.Log(LogCategory.Game, "Game.Init Begin");
			
			// Managers are looked up with FindObjectOfType, so each must already exist in the
			// loaded scene; a missing one leaves its field null.
			_instance= new Game();
            _instance._views = ViewManager.instance;
            _instance._formulas = MonoBehaviour.FindObjectOfType<Formulas>();
			_instance._assets = MonoBehaviour.FindObjectOfType<AssetManager>();
			_instance._persistentData = MonoBehaviour.FindObjectOfType<PersistentDataManager>();
            _instance._fxManager = MonoBehaviour.FindObjectOfType<FxManager>();
            _instance._settingsManager = MonoBehaviour.FindObjectOfType<SettingsManager>();
            _instance._soundManager = MonoBehaviour.FindObjectOfType<SoundManager>();
            _instance._inputManager = MonoBehaviour.FindObjectOfType<InputManager>();
            _instance._startUpManager = MonoBehaviour.FindObjectOfType<StartUpManager>();
			_instance._gameScheduler = new Scheduler();
			_instance._paymentsManager = new Payments();
			_instance._adNetworksManager = new AdNetworks();

			// register update methods in the scheduler
			_instance.gameScheduler.RegisterUpdate(_instance.ServerUpdate, Scheduler.Priority.ServerEvent);
			// Network events and state machine updates are registered under separate priorities,
			// so Scheduler decides which of them runs first each frame.
			_instance.gameScheduler.RegisterUpdate(_instance.UpdateFsm, Scheduler.Priority.Fsm);

			// Init Game Managers
			_instance.recentUnlockManager = new RecentUnlockManager();

			// Init singleton Classes
			WindowManager.Init();

			// start game
			_instance._gameMachine.TransitionTo<StateLogin>();
            // The loading manager's shutdown callback goes to LoadingManagerOnShutdown, which
            // closes the socket with the given code or synthesizes a disconnect.
            LoadingManager.instance.OnShutdown += _instance.LoadingManagerOnShutdown;

            // Requires an active GameObject named InfoPanel; GameObject.Find returns null
            // otherwise, and GetComponent then throws.
            _instance._infoPanel = GameObject.Find("InfoPanel").GetComponent<InfoPanel>();
            
			Logger.Log(LogCategory.Game, "Game.Init Done");
		}
		
		/**
		 * Pseudo-singleton destructor
		 */
		public static void Shutdown()
		{
			// A second call after the instance is cleared does nothing.
			if (_instance == null)
            {
                return;
            }

			// exiting and _destroyImmediate are raised only for the length of Dispose, so teardown
			// code sees exiting as true and Destroy acts immediately.
			_instance._exiting = true;
			_instance._destroyImmediate = true;
            _instance.Dispose();
			_instance._exiting = false;
            _instance._destroyImmediate = false;
			_instance = null;
		}
		
		/**
		 * Destructor
		 */
		protected override void Dispose(bool diposing)
		{
			if (diposing)
			{
				// dispose all managers
				if (null != this.chat) { this.chat.Dispose(); this.chat = null; }
                WindowManager.Shutdowm();
                // Takes PersistentDataManager from the Bootstrap object rather than from the
                // cached _persistentData field, and disables it before the references are dropped.
                Bootstrap.instance.GetComponent<PersistentDataManager>().enable = false;
				_views.Shutdown(); _views = null;
                _formulas = null;
				_assets = null;
				_persistentData = null;
                _settingsManager = null;
                _fxManager = null;
                _soundManager = null;
                _inputManager = null;
                _startUpManager = null;
                _infoPanel = null;
				
				// The socket is closed only if it still exists and is not already Disconnected;
				// ServerDisconnect then enters Disconnecting with isVoluntary false.
				if (null != _serverSocket)
				{
					if (_serverState != ServerSocketState.Disconnected)
					{
						ServerDisconnect();
					}
					
				}

				_gameScheduler.UnregisterAll();
				// With the scheduler reference gone, Update must not be called on this instance
				// again.
				_gameScheduler = null;

				
				// end all things
				_gameMachine.Stop();
				_gameMachine.Dispose();
				_gameMachine = null;
			}
			
			base.Dispose (diposing);
		}

        public void DestroyObject(UnityEngine.Object obj)
        {
            if (obj == null)
            {
                return;
            }

			if (_instance._destroyImmediate)
            {
                UnityEngine.Object.DestroyImmediate(obj);
            }
            else
            {
                UnityEngine.Object.Destroy(obj);
            }
        }

		/// <summary>
		/// Static form of DestroyObject that also works with no live Game, in which case it
		/// destroys immediately; a live instance decides by _destroyImmediate.
		/// </summary>
		public static void Destroy(UnityEngine.Object obj)
		{
			if (obj == null)
			{
				return;
			}

			if (_instance != null)
            {
    			if (_instance._destroyImmediate)
                {
                    UnityEngine.Object.DestroyImmediate(obj);
                }
                else
                {
                    UnityEngine.Object.Destroy(obj);
                }
            }
            else
            {
                Debug.Assert(_instance == null || !Application.isPlaying, "Cannot destroy an object in playmode, you probably missing cleanup");
                UnityEngine.Object.DestroyImmediate(obj);
            }
		}
		#endregion

        public string defaultLanguage
        {
            get
            {
                return _defaultLanguage;
            }
            set
            {
                _defaultLanguage = value;
            }
        }

        public string currentLanguage
        {
            get
            {
                return _currentLanguage;
            }
        }

        /// <summary>
        /// Does nothing once a language is loaded. Otherwise it uses the language stored in the
        /// cookie and falls back to _defaultLanguage, which starts as en.
        /// </summary>
        public void LoadDefaultLanguage()
        {
            if (_currentLanguage != null)
            {
                return;
            }
			LoadLanguage(gameCookie.GetString("language", _defaultLanguage));
        }

        /// <summary>
        /// With force, loads the language and stores it in the cookie, so LoadDefaultLanguage picks
        /// it at the next start. Without force, applies it only when no language was ever stored,
        /// leaving a saved choice untouched. With relog, the connection is then dropped voluntarily
        /// through Relog.
        /// </summary>
        public void ChangeLanguage(string lang, bool force, bool relog)
        {
            if (force)
            {
                LoadLanguage(lang);
				gameCookie.SetString("language", lang);
            }
            else
            {
                if (!gameCookie.HasKey("language"))
                {
                    LoadLanguage(lang);
                }
            }

            if (relog)
            {
                instance.Relog();
            }
        }

        private void LoadLanguage(string lang)
        {
            // Returning early for the current code avoids deserializing the same table again.
            if (_currentLanguage == lang)
            {
                return;
            }

            // Entry 0 of Bootstrap.instance.Languages is the fallback and is never matched by
            // name; any later entry whose name ends with lang replaces it, and the last match
            // wins. For lang fr and entries [base, text_en, text_fr], text_fr is chosen; for an
            // unknown lang, entry 0 is used.
            TextAsset textAsset = null;
            for (int index = 0; index < Bootstrap.instance.Languages.Count; index++)
            {
                if (index == 0)
                {
                    textAsset = Bootstrap.instance.Languages[0];
                }
                else if (Bootstrap.instance.Languages[index].name.EndsWith(lang))
                {
                    textAsset = Bootstrap.instance.Languages[index];
                }
            }

            // Reached only when the language list is empty; _text and _currentLanguage then keep
            // their old values.
            if (textAsset == null)
            {
                return;
            }

            _text = new TextData();

            using(var binaryReader = new BinaryReader(new MemoryStream(textAsset.bytes)))
            {
			    _text.DeSerialize(binaryReader);
            }
                
            // Recorded only after deserializing succeeds, so the early-return check compares
            // against what is actually loaded.
            _currentLanguage = lang;
        }

        /// <summary>
        /// Replaces _data with a fresh StaticData deserialized from the asset's bytes. Init runs
        /// after the profiler scope, so its cost is not part of the profiled time.
        /// </summary>
        public void LoadStaticData(LoadingReference staticData)
        {
            using (new SimpleScopeProfiler("Game.LoadStaticData()"))
            {
                var textAsset = staticData.GetAsset<TextAsset>();

                _data = new StaticData();
                using(var binaryReader = new BinaryReader(new MemoryStream(textAsset.bytes)))
                {
			        _data.DeSerialize(binaryReader);
                }
            }

            _data.Init();
        }
		
		public void UpdateFsm()
		{
			// Skips the update until the machine has been started.
			if (_gameMachine.started)
			{
				_gameMachine.Update();
			}
		}
		
		// server connection
        public ServerSocketState serverState
        {
            get
            {
                return _serverState;
            }
        }
        
		public string serverSocketAddress
		{
			get
			{
				return _serverSocketAddress;
			}
		}
		
		// Server event
		public int webSocketSendId
		{
			get
			{
				return _webSocketSendId;
			}
		}
        
		public int webSocketAckdId
		{
			get
			{
				return _webSocketAckdId;
			}
		}
		
		// update the running game FSM
		public void Update()
		{
			// Cached before the scheduler runs, so every registered update in this frame reads the
			// same deltaTime.
			_deltaTime = Time.deltaTime;
			_gameScheduler.Update();
		}
		
		// Process and dispatch server event. Called once per frame
		private void ServerUpdate()
		{
			// All queued statuses are handled before any message. A connect therefore creates the
			// user before events that use Game.instance.user run in the same update.
			EventArgs status = null;
			while (DequeueWebSocketStatus(ref status))
			{
				//update the network state
				if (status is ServerDisconnectedEvent)
				{
					var serverDisconnectedEvent = status as ServerDisconnectedEvent;
					// External listeners hear OnDisconnected before InternalOnDisconnected picks
					// soft reconnect or teardown.
					Utils.Fire(OnDisconnected , this , serverDisconnectedEvent);
					this.InternalOnDisconnected(serverDisconnectedEvent);
				}
				else if (status is ServerConnectedEvent)
				{
                    InternalOnConnected(status as ServerConnectedEvent);
				}
			}

			// block the incomming network message
			if (this.ServerProcessMessage)
			{
				//utility function process the received data
				ServerProcessReceivedData();

				// utility function to process the send data
				ServerProcessSendedEvent();
			}
		}

		/// <summary>
		/// Skips logging when the message holds exactly one event and it is named
		/// ResourceChangeEvent or UpdateResourcesEvent; any other message is logged as raw text.
		/// </summary>
		private void LogReceivedEvents(List<object> events, WebSocketSharp.MessageEventArgs msg)
		{
			if (!Logger.Enable)
			{
				return;
			}

			if (events != null && events.Count == 1)
			{
				var dict = events[0] as Dictionary<string, object>;
				var id = dict["event"] as string;
				if (id == "ResourceChangeEvent" || id == "UpdateResourcesEvent")
				{
					return;
				}
			}

			Logger.Log(LogCategory.Net, "ServerReceived: {0}", msg.Data);
		}
        
		/// <summary>
		/// Each message is a JSON object whose events list holds entries with an event name and a
		/// data object. Each entry becomes an INetworkEvent: sequential ones are queued, and the
		/// others execute and dispatch at once.
		/// </summary>
		private void ServerProcessReceivedData()
		{
			WebSocketSharp.MessageEventArgs msg = null;
			while (ServerProcessMessage && DequeueServerReceivedData(ref msg))
			{
				var jsonObject = MiniJSON.Json.Deserialize(msg.Data) as Dictionary<string, object>;

				// A body that is not a JSON object is skipped entirely, so it neither advances the
				// ack id nor clears _serverBusy.
				if (jsonObject == null)
				{
					Logger.Log(LogCategory.Net, "UpdateServerEvent: Skip WebSocket event data, it's not a Dictionary<string, object> : {0}", msg.Data.ToString());
					continue;
				}

				// init the events
				object eventsTemp = null;
				jsonObject.TryGetValue("events", out eventsTemp);
				// A missing or non-list events value leaves events null, and the message still
				// counts as an acknowledgement below.
				var events = eventsTemp as List<object>;
				var networkEvents = new List<INetworkEvent>();

				LogReceivedEvents(events, msg);

				if (events != null)
				{
					for (int i = 0; i < events.Count; ++i)
					{
						// read id and data
						var eventDict = events[i] as Dictionary<string, object>;
						var id = eventDict["event"] as string;
						var eventData = eventDict.ContainsKey("data") ? eventDict["data"] as  Dictionary<string , object> : null;

						// Entries without a data object are skipped and do not appear in the
						// acknowledged list.
						if (eventData == null)
						{
							Logger.Log(LogCategory.Net, "UpdateServerEvent: Skip Event {0} beacause is data is not a Dictionary<string, object> : {0}", id , eventData);
							continue;
						}

						// create the event and fill the data
                        INetworkEvent serverEvent = NetworkEventRegistry.CreateEvent(id);
                        // Names NetworkEventRegistry cannot create are dropped without a log entry
                        // and are also left out of the acknowledged list.
                        if (serverEvent == null) continue;
						serverEvent.data = eventData;
						networkEvents.Add(serverEvent);

						// process them
						if (serverEvent is SequentialNetworkEvent)
						{
							// init the sequential events
							_sequentialNetworkEvents.Enqueue(serverEvent as SequentialNetworkEvent);
						}
						else
						{
							// Non-sequential events run immediately, even when an earlier entry in
							// the same message is still waiting in the sequential queue, so they
							// can finish before it.
							var ret = serverEvent.Execute();
							Debug.Warning(ret != NetworkEventExecuteResult.Continue, "Only SequentialNetworkEvent should return continue");
							_serverEventDispatcher.Dispatch(serverEvent);
						}
					}
				}

				// after the event
				if (!jsonObject.ContainsKey("isLoop"))
				{
					// Messages with an isLoop key run their events but are not replies: they
					// neither advance the ack id nor free the send slot. Any other message frees
					// it, which lets ServerProcessSendedEvent send the next queued string.
					_webSocketAckdId ++;
                    Utils.Fire(onWebSocketAcknowledged, _webSocketAckdId, networkEvents);
                    _serverBusy = false;
				}
			}

			// handle the sequential events, they will be processed even the server message
			// is blocked
			while (_sequentialNetworkEvents.Count > 0)
			{
				// Only the head runs. Continue leaves it queued and stops the loop until the next
				// update, so later sequential events wait behind it; any other result dequeues it
				// and the loop goes on in the same update.
				var serverEvent = _sequentialNetworkEvents.Peek();
				var ret = serverEvent.Execute();
				// Dispatch happens on the first Execute only; _lastSequentialNetworkEvent
				// remembers the head across updates and is cleared when the head is dequeued.
				if (_lastSequentialNetworkEvent != serverEvent)
				{
					_lastSequentialNetworkEvent = serverEvent;
					_serverEventDispatcher.Dispatch(serverEvent);
				}
				if(ret == NetworkEventExecuteResult.Continue)
					break;
				_lastSequentialNetworkEvent = null;
				_sequentialNetworkEvents.Dequeue();

			}
		}
		
		/// <summary>
		/// Sends at most one string per update and sets _serverBusy, so only one message is ever
		/// awaiting acknowledgement.
		/// </summary>
		private void ServerProcessSendedEvent()
		{
			// while we are not busy or we don't have any more data to send
            if (!_serverBusy && _ServerSendedData.Count > 0)
			{
                _serverBusy = true;
                string data = _ServerSendedData.Dequeue();
                Logger.Log(LogCategory.Net, "Shopstory.ServerSend: {0}", data);
                _serverSocket.Send(data);
			}
		}
		
		/// <summary>
		/// Returns -1 and queues nothing unless Connected. One dictionary argument is serialized as
		/// JSON, one string is sent as is, and several arguments go to Json.Construct. The third
		/// call after connect returns 2, and webSocketAckdId reaches 2 when the matching reply is
		/// counted.
		/// </summary>
		public int ServerSend(params object[] data)
		{
			if(_serverState != ServerSocketState.Connected)
				return webSocketInvalidId;
				
			_webSocketSendId ++;
			Debug.Assert(data.Length > 0);

			string sendStr;

			if (data.Length == 1) 
			{
				// this means the argument is the whole dictionary
				if (data[0] is IDictionary<string, object>)
					sendStr = Json.Serialize(data[0]);
				else
				{
					Debug.Assert(data[0] is string);
					sendStr = data[0] as string;
				}
			} 
			else
				sendStr = Json.Construct(data);
				
			_ServerSendedData.Enqueue(sendStr);
			
			return _webSocketSendId;
		}

		/// <summary>
		/// Queues the string without the Connected check and without returning the id, though it
		/// still advances the send counter.
		/// </summary>
		public void RawServerSend(string data)
		{
			_webSocketSendId ++;
			_ServerSendedData.Enqueue(data);
		}

		public bool allowCheats
		{
			get
			{
				return _allowCheats;
			}

			set
			{
				_allowCheats = value;
			}
		}

		/// <summary>
		/// Built on each read from the build settings' version, so it reflects Bootstrap.instance
		/// at that moment.
		/// </summary>
		public static string DATA_DEFAULT_SERVER
		{
			get
			{
                return string.Format("https://storage.googleapis.com/shopheroes-data/{0}/bundles", Bootstrap.instance.buildSettings.GetGoogleVersion());
			}
		}
		// Allow to change the webserver on the server screen
		public string serverAddress
		{
			get
			{
                return this._wsServerAddress;
			}

			// A new address is used from the next ServerConnect, which copies it into
			// serverSocketAddress.
			set
			{
                this._wsServerAddress = value;
			}
		}

		public string dataServerAddress
		{
			get
			{
				return this._dataServerAddress;
			}

			set
			{
				this._dataServerAddress = value;
			}
		}

        public bool clearBundlesCache
        {
            get
            {
                return _clearBundlesCache;
            }

            set
            {
                _clearBundlesCache = value;
            }
        }


		/// <summary>
		/// Must start from Disconnected. Resets the counters and busy flag, creates a socket bound
		/// to the four handlers, and enters Connecting before Connect so ServerSocketOnOpen finds
		/// the state it asserts. A throw from Connect becomes a disconnect with code 0, which
		/// reports previousState Connecting and so skips soft reconnect.
		/// </summary>
		public void ServerConnect()
		{
            Debug.Assert(_serverState == ServerSocketState.Disconnected);
			
			_voluntaryDisconnect = false;

            _webSocketSendId = Game.webSocketInvalidId;
			_webSocketAckdId = Game.webSocketInvalidId;
			_serverBusy = false;

			_serverSocketAddress = serverAddress;

			_serverSocket = new WebSocket(_serverSocketAddress, "Game");
			_serverSocket.onOpen += ServerSocketOnOpen;
			_serverSocket.onClose += ServerSocketOnClose;
			_serverSocket.onMessage += ServerSocketOnMessage;
			_serverSocket.onError += ServerSocketOnError;

			// Resumes message processing in case it was paused before the last disconnect.
			ServerProcessMessage = true;

			try
			{
                _serverState = ServerSocketState.Connecting;
				_serverSocket.Connect();
			}
			catch (System.Exception e)
			{
				this.ServertDisconnected(0);
				Logger.Log(LogCategory.Net, "Shopstory.ServerConnect: Connect error: {0}", e.Message);
			}
		}

		/// <summary>
		/// Relog and GotoLoginScreen both disconnect voluntarily and differ only in the public
		/// relogging flag they leave for the states that handle the disconnect.
		/// </summary>
		public void Relog()
		{
            relogging = true;
			ServerDisconnect(true);
        }

		public void GotoLoginScreen()
		{
            relogging = false;
			ServerDisconnect(true);
        }

		/// <summary>
		/// Returns false without side effects when there is no socket. Otherwise it records whether
		/// the close was voluntary, enters Disconnecting and closes, passing the code when one is
		/// given. The resulting close reports previousState Disconnecting, so it never leads to a
		/// soft reconnect.
		/// </summary>
		public bool ServerDisconnect(bool isVoluntary = false, ushort code = 0)
		{
			if (_serverSocket != null)
			{
				_voluntaryDisconnect = isVoluntary;

				Logger.Log(LogCategory.Net, "Shopstory.ServerDisconnect: Server State: {0}", this._serverState);
                _serverState = ServerSocketState.Disconnecting;
				if (code == 0)
				{
					_serverSocket.Close();
				}
				else
				{
					_serverSocket.Close(code);
				}

				return true;
			}
			return false;
		}

		#region WebSocket handler
		
		private void ServerSocketOnOpen(object sender, EventArgs e)
		{
			Logger.Log(LogCategory.Net, "Shopstory.ServerSocketOnOpen: ServerState: {0}", _serverState);
			Debug.Assert(_serverState == ServerSocketState.Connecting);
            ServerConnected();
		}
		/// <summary>
		/// Passes the close code on to ServertDisconnected, which records the current state as
		/// previousState.
		/// </summary>
		private void ServerSocketOnClose(object sender, WebSocketSharp.CloseEventArgs e)
		{
			Logger.Log(LogCategory.Net, "Shopstory.ServerSocketOnClose: ServerState: {0}", _serverState);
			if (_serverState == ServerSocketState.Disconnecting)
            {
                ServertDisconnected(e.Code);
            }
            else
            {
                this.ServertDisconnected(e.Code);
            }
		}
		
		/// <summary>
		/// Messages are only queued here; they are parsed and executed later in
		/// ServerProcessReceivedData.
		/// </summary>
		private void ServerSocketOnMessage(object sender, WebSocketSharp.MessageEventArgs e)
		{
			Debug.Assert(_serverState == ServerSocketState.Connected);
			EnqueueServerReceivedData(e);
		}
		
		private void ServerSocketOnError(object sender, WebSocketSharp.ErrorEventArgs e)
		{
			Logger.Log(LogCategory.Net, "Shopstory.ServerSocketOnError: ServerState: {0}", _serverState);
			switch (_serverState)
			{
			case ServerSocketState.Connecting:
			case ServerSocketState.Connected:
				break;
                
			case ServerSocketState.Disconnecting:
			case ServerSocketState.Disconnected:
                // ignore any errors when we are trying to disconnect
				break;
			}
		}
		#endregion
        
		/// <summary>
		/// Sets Connected at once so ServerSend works, but the user is created only when
		/// ServerUpdate handles the queued ServerConnectedEvent.
		/// </summary>
		private void ServerConnected()
		{
            this._serverState = ServerSocketState.Connected;
			EnqueueWebSocketStatus(new ServerConnectedEvent()); 
        }

		/// <summary>
		/// Unhooks every handler and drops the socket so later callbacks from it no longer reach
		/// this object. It captures the state before resetting it, because InternalOnDisconnected
		/// decides by that previous state.
		/// </summary>
		private void ServertDisconnected(ushort code)
		{
			_serverSocket.onOpen -= ServerSocketOnOpen;
			_serverSocket.onClose -= ServerSocketOnClose;
			_serverSocket.onMessage -= ServerSocketOnMessage;
			_serverSocket.onError -= ServerSocketOnError;
			_serverSocket = null;
			ServerDisconnectedEvent status = new ServerDisconnectedEvent(_serverState, code, _voluntaryDisconnect);
			_serverState = ServerSocketState.Disconnected;
			this.EnqueueWebSocketStatus(status);
		}

        private void InternalOnConnected(ServerConnectedEvent e)
        {
            // Needs the previous user to have been cleared by ShutDownGameAndUser, since each
            // connection starts with a fresh User.
            Debug.Assert(_user == null);

            // init the user
            _user = new User();
           
            Utils.Fire(OnConnected , this , e);
        }

	        private void InternalOnDisconnected(ServerDisconnectedEvent e)
        {
			// Soft reconnect applies only to an involuntary loss of an established connection
			// whose code is not duplicate, locked, banned or timeout. For example, code 4200 while
			// Connected goes to StateSoftReconnect, while 4004 falls through to teardown unless
			// trySoftReconnect is already set.
			if (e.previousState == ServerSocketState.Connected &&
				! e.volontary &&
				e.code != ServerDisconnectedEvent.DISCONNECTED_DUPLICATE &&
				e.code != ServerDisconnectedEvent.DISCONNECTED_ACCOUNT_LOCKED &&
				e.code != ServerDisconnectedEvent.DISCONNECTED_ACCOUNT_BANNED &&
				e.code != ServerDisconnectedEvent.DISCONNECTED_TIMEOUT)
			{
                this.gameMachine.TransitionTo(new StateSoftReconnect(e));
                this.relogging = true;
                this.trySoftReconnect = true;
                return;
            }

            // While trySoftReconnect is set, a disconnect that does not qualify leaves the user
            // and UI in place.
            if (!this.trySoftReconnect)
            {
    			ShutDownGameAndUser(exiting, true, e);
            }
        }
        
        /// <summary>
        /// Drops pending incoming and outgoing messages and the busy flag, closes every window and
        /// shuts down the user, with _destroyImmediate raised so objects go at once. When not
        /// exiting, it also unloads the layout and, with goBackToLogin, returns to StateLogin,
        /// showing a connection error popup only for involuntary disconnects.
        /// </summary>
        public void ShutDownGameAndUser(bool isExiting, bool goBackToLogin, ServerDisconnectedEvent e = null)
        {
            _destroyImmediate = true;
            this.ClearServerReceivedData();
            _ServerSendedData.Clear();
            _serverBusy = false;
            
            WindowManager.instance.DestroyAll();
            
            if (!isExiting)
            {
                // destroy game UI
                views.UnloadLayout();
                if (goBackToLogin)
                {
                    gameMachine.TransitionTo<StateLogin>();
                    
                    if (e != null && e.volontary == false)
                    {
                        Bootstrap.instance.ShowConnectionErrorPopup(e.previousState, e.code);
                    }
                }
            }
            
            // destroy user data
            if (_user != null)
            {
                _user.Shutdown();
                _user = null;
            }
            _destroyImmediate = false;
        }
        
        /// <summary>
        /// Ignored while exiting. With a socket, it closes with the code and the close follows the
        /// normal path. Without one, it calls InternalOnDisconnected directly with previousState
        /// Disconnected, which leads to teardown unless trySoftReconnect is set.
        /// </summary>
        private void LoadingManagerOnShutdown(ushort code)
        {
            if (! _exiting && ! ServerDisconnect(false, code))
            {
                InternalOnDisconnected(new ServerDisconnectedEvent(ServerSocketState.Disconnected, code, false));
            }
        }

		// requirement by relogging
        private bool _clearBundlesCache = false;
        /// <summary>
        /// Copied into each ServerDisconnectedEvent; reset to false by ServerConnect and set by
        /// ServerDisconnect.
        /// </summary>
        private bool _voluntaryDisconnect = false;
		public bool relogging = false;
		public bool trySoftReconnect = false;

		/// <summary>
		/// The visited user is created only after the current layout finishes unloading.
		/// SetVisitingUser is hooked to OnViewLayoutUnloaded before LayoutVisit is set and unhooks
		/// itself on its first call; persistent data updates stay off for the visit.
		/// </summary>
		public void StartVisitUser(UpdateVisitingUser e)
		{
            _updateVisitingUserEvent = e;
            
			WindowManager.instance.DestroyAll();

            ViewManager.instance.OnViewLayoutUnloaded += SetVisitingUser;
			instance.views.SetLayout<LayoutVisit>();

			// enable FSM based update, disable manager based update
			Bootstrap.instance.GetComponent<PersistentDataManager>().enable = false;
		}

		/// <summary>
		/// Does not change the layout itself: _visitingUser is cleared on the next layout unload,
		/// while persistent data updates resume right away.
		/// </summary>
		public void StopVisitUser()
		{
			Debug.Assert(_visitingUser != null);

			ViewManager.instance.OnViewLayoutUnloaded += UnSetVisitingUser;

			// enable manager based update, disable FSM based update
			Bootstrap.instance.GetComponent<PersistentDataManager>().enable = true;
        }

        private UpdateVisitingUser _updateVisitingUserEvent = null;

        private void SetVisitingUser()
        {
            ViewManager.instance.OnViewLayoutUnloaded -= SetVisitingUser;
            Debug.Assert(_updateVisitingUserEvent != null);
            Debug.Assert(_visitingUser == null);

            _visitingUser = new User();
            // Built from the data of the UpdateVisitingUser event passed to StartVisitUser, which
            // is released right after.
            _visitingUser.UpdateFrom(_updateVisitingUserEvent.data);

            _updateVisitingUserEvent = null;
        }

        private void UnSetVisitingUser()
        {
            ViewManager.instance.OnViewLayoutUnloaded -= UnSetVisitingUser;
            _visitingUser = null;
        }
	}
}
