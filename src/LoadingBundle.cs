/*
 * Tracks one asset bundle's lifecycle: its identity (name, version, crc), where it is stored, a
 * count of handles referencing it, and a state that moves from Unloaded to Loading and then to
 * Loaded or LoadError. An async load sets Loading and queues the bundle with LoadingManager, which
 * reports back through OnLoaded or OnLoadError. Each of those fires OnAsyncResult for waiting
 * handles. Asset loads, immediate or async, require Loaded and read from the AssetBundle stored by
 * OnLoaded.
 */
using UnityEngine;
using System;

namespace Bellanor
{
	public class LoadingBundle
	{
		public enum BundleState
		{
			Invalid,
			Unloaded,
			Loading,
			Loaded,
			LoadError,
		}

		public enum BundleType
		{
			Invalid,
			Static,
			Dynamic,
		}

		public enum BundleLocation
		{
			Invalid,
			Embedded,
			Server,
		}

		/// <summary>
		/// Flags let a bundle allow both modes at once; a handle's requested mode must have all its
		/// bits present in the bundle's mode.
		/// </summary>
		[Flags]
		public enum LoadMode
		{
			Invalid = 0,
			Immediate = 1,
			Async = 2,
		}

		string _name;
		int _version;
		uint _crc;
		BundleLocation _location;
		BundleType _type;
		BundleState _state;
		int _refCount;
		LoadMode _loadMode;
		AssetBundle _assetBundle;
		int _loadLevel;
		string _error;
		string _path;

		/// <summary>
		/// Waiting handles subscribe here and get true after OnLoaded or false after OnLoadError;
		/// each handle removes itself when called.
		/// </summary>
		internal Action<bool> OnAsyncResult;

		public LoadingBundle(string name, int version, uint crc, BundleType type, BundleLocation location, int loadLevel)
		{
			_name = name;
			_version = version;
			_crc = crc;
			_type = type;
			_location = location;
			_loadLevel = loadLevel;

			_state = BundleState.Unloaded;
			_refCount = 0;

			// Dynamic bundles allow only Async, while static bundles allow both (Immediate |
			// Async, value 3).
			if (type == BundleType.Dynamic)
				_loadMode = LoadMode.Async;
			else
				_loadMode = LoadMode.Immediate | LoadMode.Async;
		}

		public string name { get { return _name; } }
		public int version { get { return _version; } }
		public uint crc { get { return _crc; } }
		public BundleLocation location { get { return _location; } }
		public BundleType type { get { return _type; } }

		public BundleState state { get { return _state; } internal set { _state = value; } }
		public int refCount { get { return _refCount; } }

		public LoadMode loadMode { get { return _loadMode; } }

		public int loadLevel { get { return _loadLevel; } }

		/// <summary>
		/// Queries Unity's cache by name and version, independent of the current state.
		/// </summary>
		public bool cached { get { return Caching.IsVersionCached(name, version); } }

		public string error { get { return _error; } }

		public string path { get { return _path; } set { _path = value; } }

		internal void LoadBundleAsync()
		{
			// Only an unloaded bundle that some handle references may be queued.
			LoadingDebug.Assert(_state == BundleState.Unloaded);
			LoadingDebug.Assert(_refCount != 0);

			_state = BundleState.Loading;

			LoadingManager.instance.AddBundleToLoad(this);
		}

		internal void UnLoadBundle()
		{
		}

		public void ForceShutdown()
		{
			if (_assetBundle != null)
			{
				// Unload(false) frees the bundle data but leaves already loaded assets in memory;
				// clearing the field prevents a second Unload.
				_assetBundle.Unload(false);
				_assetBundle = null;
			}
		}

		internal UnityEngine.Object LoadAssetImmediate(string name, Type type)
		{
			LoadingDebug.Assert(_state == BundleState.Loaded);

			UnityEngine.Object o = null;

			o = _assetBundle.Load(name, type);

			// A missing asset fails the assertion and throws instead of returning null.
			LoadingDebug.Assert(o != null);

			return o;
		}

		internal AssetBundleRequest LoadAssetAsync(string name, Type type)
		{
			LoadingDebug.Assert(_state == BundleState.Loaded);

			AssetBundleRequest request = _assetBundle.LoadAsync(name, type);
			LoadingDebug.Assert(request != null);

			return request;
		}

		internal void IncrementRefCount(LoadingHandle handle)
		{
			LoadingDebug.Assert((_refCount >= 0));
			_refCount++;
		}

		internal void DecrementRefCount(LoadingHandle handle)
		{
			LoadingDebug.Assert((_refCount > 0));

			_refCount--;

			// Reaching zero means the last handle released this bundle.
			if (_refCount == 0)
				UnLoadBundle();
		}

		internal void OnLoadError(string error)
		{
			LoadingDebug.Assert((_state == BundleState.Loading));

			Logger.Log(LogCategory.Loading, "LoadingBundle.OnLoadError : error='{0}'name='{1}' path='{2}' crc={3}", error, name, path, crc);
			_state = BundleState.LoadError;
			// The state and error are set before listeners run, so they already see LoadError.
			_error = error;

			if (OnAsyncResult != null)
				OnAsyncResult(false);
		}

		internal void OnLoaded(AssetBundle assetBundle)
		{
			Logger.Log(LogCategory.Loading, "LoadingBundle.OnLoaded: name='{0}' path='{1}' crc='{2}'", _name, _path, this.crc);
			LoadingDebug.Assert((_state == BundleState.Loading));
			_state = BundleState.Loaded;
			_assetBundle = assetBundle;

			if (OnAsyncResult != null)
				OnAsyncResult(true);
		}
	}
}
