/*
 * A reference-counted handle for one named asset in a bundle, with states Unloaded, LoadingBundle,
 * LoadingAsset and Loaded. Its first reference adds one reference to the bundle and its last
 * removes it, so a bundle counts handles, not callers. Immediate loads read the asset
 * synchronously from a loaded bundle. Async loads wait on the bundle's OnAsyncResult, start an
 * AssetBundleRequest, or hook UpdateAsync into the manager's update event, which polls the request
 * and reports through OnHandleAsyncResult.
 */
using System;
using UnityEngine;

namespace Bellanor
{
	public class LoadingHandle
	{
		public enum HandleState
		{
			Unloaded,
			LoadingBundle, // bundle is waiting to load
			LoadingAsset, // bundle is loaded, asset is loading
			Loaded, // bundle is laoded AND asset is loaded
		}

		string _name;
		Type _type;
		HandleState _state;

		UnityEngine.Object _asset;
		int _refCount;
		LoadingBundle _bundle;
		bool _updateAsync;
		AssetBundleRequest _assetBundleRequest;

		internal Action<LoadResult> OnHandleAsyncResult;

		public LoadingHandle(string name, Type type, LoadingBundle bundle)
		{
			_name = name;
			_type = type;
			_state = HandleState.Unloaded;
			_asset = null;
			_refCount = 0;
			_bundle = bundle;
		}

		/// <summary>
		/// Wraps an asset that is already loaded, so it starts in Loaded and already holds one
		/// reference, which also references the bundle.
		/// </summary>
		public LoadingHandle(string name, UnityEngine.Object asset, LoadingBundle bundle)
		{
			_name = name;
			_type = asset.GetType();
			_state = HandleState.Loaded;
			_asset = asset;
			_refCount = 0;
			_bundle = bundle;

			IncrementRefCount();
		}

		public string name { get { return _name; } }
		public Type type { get { return _type; } }

		public HandleState state { get { return _state; } }
		public UnityEngine.Object asset { get { return _asset; } }
		public int refCount { get { return _refCount; } }
		public LoadingBundle bundle { get { return _bundle; } }

		public bool isLoaded { get { return _asset != null; } }

		internal void Load(LoadingReference reference)
		{
			// Skipped in the editor when not playing, and for an asset that is already loaded;
			// otherwise the bundle must allow the requested mode, so a Dynamic bundle (Async only)
			// rejects Immediate.
			LoadingDebug.Assert(((UnityEngine.Application.isEditor && !UnityEngine.Application.isPlaying) || isLoaded || (bundle.loadMode & reference.loadMode) == reference.loadMode), "Load mode {0} not supported on bundle {1}", reference.loadMode.ToString(), bundle.name);

			IncrementRefCount();

			if (reference.loadMode == LoadingBundle.LoadMode.Immediate)
			{
				LoadingDebug.Assert(bundle.state == LoadingBundle.BundleState.Loaded, "try to load immediate '{0}' on an unloaed bundle '{1}'", name, bundle.name);
				LoadingDebug.Assert(state != HandleState.LoadingBundle, "bundle should be loaded '{0}'", bundle.name);

				if (state == HandleState.Unloaded)
				{
					_asset = bundle.LoadAssetImmediate(_name, _type);
					_state = HandleState.Loaded;
				}
				else if (state == HandleState.LoadingAsset)
				{
					_asset = bundle.LoadAssetImmediate(_name, _type);
					_state = HandleState.Loaded;
				}
				else
				{
					LoadingDebug.Assert(state == HandleState.Loaded);
					LoadingDebug.Assert(asset != null);
				}
			}
			else
			{
				LoadingDebug.Assert(reference.loadMode == LoadingBundle.LoadMode.Async);

				if (state == HandleState.Unloaded)
				{
					if (bundle.state == LoadingBundle.BundleState.Unloaded)
					{
						LoadingDebug.Assert(state == HandleState.Unloaded);
						_state = HandleState.LoadingBundle;
						bundle.OnAsyncResult += OnBundleAsyncLoaded;
						bundle.LoadBundleAsync();
					}
					else if (bundle.state == LoadingBundle.BundleState.Loaded)
					{
						// During a view transition, the asset is read synchronously and reported
						// at once instead of waiting on an async request.
						if (ViewManager.instance.IsInTransition())
						{
							_asset = bundle.LoadAssetImmediate(_name, _type);
							_state = HandleState.Loaded;

							if (OnHandleAsyncResult != null)
								OnHandleAsyncResult(LoadResult.Loaded);
						}
						else
							StartAsyncBundleRequest();
					}
					else if (bundle.state == LoadingBundle.BundleState.LoadError)
					{
						throw new NotImplementedException();
					}
					else
					{
						// The bundle is already loading, so the handle only subscribes and does
						// not queue it a second time.
						LoadingDebug.Assert(bundle.state == LoadingBundle.BundleState.Loading);
						_state = HandleState.LoadingBundle;
						bundle.OnAsyncResult += OnBundleAsyncLoaded;
					}
				}
				else if (state == HandleState.Loaded && !_updateAsync)
				{
					_updateAsync = true;
					LoadingManager.instance.OnUpdateHandleAsyncLoading += UpdateAsync;
				}
			}
		}

		internal void Unload()
		{
			DecrementRefCount();
		}

		internal void Unload(LoadingReference reference)
		{
			DecrementRefCount();
		}

		void IncrementRefCount()
		{
			LoadingDebug.Assert((_refCount >= 0));
			_refCount++;

			// Only the change from 0 to 1 takes a bundle reference.
			if (_refCount == 1)
				bundle.IncrementRefCount(this);
		}

		void DecrementRefCount()
		{
			LoadingDebug.Assert((_refCount > 0));
			_refCount--;

			if (_refCount == 0)
			{
				if (_updateAsync)
				{
					LoadingManager.instance.OnUpdateHandleAsyncLoading -= UpdateAsync;
					_updateAsync = false;
				}

				// The bundle subscription exists only while in LoadingBundle, because
				// OnBundleAsyncLoaded removes it otherwise.
				if (_state == HandleState.LoadingBundle)
					bundle.OnAsyncResult -= OnBundleAsyncLoaded;

				_asset = null;
				_state = HandleState.Unloaded;
				bundle.DecrementRefCount(this);
			}
		}

		void OnBundleAsyncLoaded(bool success)
		{
			// A one-shot subscription that is removed before handling the result.
			bundle.OnAsyncResult -= OnBundleAsyncLoaded;
			if (success)
			{
				StartAsyncBundleRequest();
			}
			else
			{
				_state = HandleState.Unloaded;

				if (OnHandleAsyncResult != null)
					OnHandleAsyncResult(LoadResult.LoadError);
			}
		}

		void StartAsyncBundleRequest()
		{
			LoadingDebug.Assert(state == HandleState.Unloaded || state == HandleState.LoadingBundle || state == HandleState.LoadingAsset);

			// A handle already in LoadingAsset keeps its current request, so no second request or
			// update subscription is added.
			if (_state != HandleState.LoadingAsset)
			{
				_assetBundleRequest = bundle.LoadAssetAsync(_name, _type);
				_state = HandleState.LoadingAsset;

				_updateAsync = true;
				LoadingManager.instance.OnUpdateHandleAsyncLoading += UpdateAsync;
			}
		}

		/// <summary>
		/// Polled from the manager's update event; it unsubscribes itself on any call made while
		/// not in LoadingAsset.
		/// </summary>
		void UpdateAsync()
		{
			if (state == HandleState.LoadingAsset)
			{
				if (_assetBundleRequest.isDone)
				{
					_asset = _assetBundleRequest.asset;
					_state = HandleState.Loaded;
				}
			}
			else
			{
				_updateAsync = false;
				LoadingManager.instance.OnUpdateHandleAsyncLoading -= UpdateAsync;
			}

			if (state == HandleState.Loaded)
			{
				if (OnHandleAsyncResult != null)
					OnHandleAsyncResult(LoadResult.Loaded);
			}
		}
	}
}
