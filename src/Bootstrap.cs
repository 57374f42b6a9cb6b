using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Bellanor
{
	/// <summary>
	/// The scene's entry point: it registers the network events, preloads the login view, starts the game
	/// (Game.Init), ticks it every frame and shuts it down on quit. It also holds what the build and the
	/// hosting page give (build settings, languages, the web page flags) and a small cache of scene objects.
	/// </summary>
	public class Bootstrap : MonoBehaviour
	{
		public enum ObjectCacheType
		{
			ActiveCameraApsectRatio,
			ActiveIsoSorting,
			SortingManager,
		}

		public static bool insideFacebookCanvas = false;
		public static bool insideKongregate = false;

		public BuildSettings buildSettings;
		public ViewLogin viewLoginPrefab;
		public List<TextAsset> Languages = new List<TextAsset>();
		public bool logSocket = false;

		/// <summary>"id|user|token" from the hosting page's Kongregate API.</summary>
		public event Action<string> kongregateInfoReceived;
		/// <summary>(success, package id) of a Kongregate purchase.</summary>
		public event Action<bool, string> kongregatePaymentResult;

		static Dictionary<ObjectCacheType, List<object>> _objects = new Dictionary<ObjectCacheType, List<object>>();
		static Dictionary<ObjectCacheType, object> _singleObjects = new Dictionary<ObjectCacheType, object>();

		bool _showDebugString = false;
		Logger _logger;

		public static Bootstrap instance { get; private set; }

		/// <summary>The language codes of the text assets (each asset's name ends with "_" and its code).</summary>
		public IEnumerable<string> languages
		{
			get { return Languages.Select(l => l.name.Substring(l.name.LastIndexOf('_') + 1)).Distinct(); }
		}

		void Awake()
		{
			instance = this;
			// Dev builds write the game's log categories to the engine's log.
			if (buildSettings.IsDevVersion())
			{
				_logger = new OutputDebugLogger();
			}
			RegisterCore.Initialize();
			// StateLogin shows the login view before any bundle is loaded.
			ViewManager.instance.preloadedViewPrefabs.Add(viewLoginPrefab);
			Game.Init();
		}

		void Update()
		{
			Game.instance.Update();
		}

		void OnApplicationQuit()
		{
			Game.Shutdown();
		}

		void OnGUI()
		{
			if (_showDebugString)
			{
				GUILayout.Label(buildSettings.GetVersion() + " " + Game.instance.ServerVersion);
			}
		}

		public void ToggleDebugDisplayString()
		{
			_showDebugString = !_showDebugString;
		}

		public AlertPopupControl ShowConnectionErrorPopup(Game.ServerSocketState previousState, ushort code)
		{
			// A session that was already signed in lost its connection; otherwise the start failed.
			string key = previousState == Game.ServerSocketState.Connected ? "connection_lost" : "connection_failed";
			if (code == Game.ServerDisconnectedEvent.DISCONNECTED_DUPLICATE) key = "connection_duplicate";
			else if (code == Game.ServerDisconnectedEvent.DISCONNECTED_ACCOUNT_LOCKED) key = "connection_account_locked";
			else if (code == Game.ServerDisconnectedEvent.DISCONNECTED_ACCOUNT_BANNED) key = "connection_account_banned";
			else if (code == Game.ServerDisconnectedEvent.DISCONNECTED_TIMEOUT) key = "connection_timeout";
			else if (code >= Game.ServerDisconnectedEvent.DISCONNECTED_SETTING_FILE_ERROR && code <= Game.ServerDisconnectedEvent.DISCONNECTED_BUNDLE_ERROR) key = "connection_loading_error";
			return PopupUtils.OkPopupShow(Game.instance.text.GetText("connection_error"), string.Format("{0} ({1})", Game.instance.text.GetText(key), code), null, true);
		}

		public void ShowNewVersionPopup()
		{
			PopupUtils.OkPopupShow(Game.instance.text.GetText("connection_error"), Game.instance.text.GetText("new_version_available"), null, true);
		}

		public static void RegisterObject(ObjectCacheType type, object obj)
		{
			if (!_objects.ContainsKey(type))
			{
				_objects[type] = new List<object>();
			}
			_objects[type].Add(obj);
		}

		public static void UnRegisterObject(ObjectCacheType type, object obj)
		{
			if (_objects.ContainsKey(type))
			{
				_objects[type].Remove(obj);
			}
			if (_singleObjects.ContainsKey(type) && _singleObjects[type] == obj)
			{
				_singleObjects.Remove(type);
			}
		}

		public static void RegisterSingleObject(ObjectCacheType type, object obj)
		{
			_singleObjects[type] = obj;
		}

		public object GetSingleObject(ObjectCacheType type)
		{
			object obj;
			return _singleObjects.TryGetValue(type, out obj) ? obj : null;
		}

		/// <summary>A copy of the registered objects, so that callers may register or unregister while they walk it.</summary>
		public IEnumerable<dynamic> GetObjects(ObjectCacheType type)
		{
			List<object> list;
			return _objects.TryGetValue(type, out list) ? list.ToArray() : new object[0];
		}
	}
}
