/*
 * Ties a caller to one registered asset handle, looked up by name and type through the
 * LoadingManager instance, and gives it back on Unload or Dispose. Every load goes through
 * SetHandle, which passes this reference to the handle as its owner. Async loads subscribe to the
 * handle's result event and relay the result once through OnAsyncResult.
 */
using UnityEngine;
using System;

using Object = UnityEngine.Object;

namespace Bellanor
{
public class LoadingReference : IDisposable
{
	LoadingHandle		_handle = null;
	LoadingBundle.LoadMode _loadMode = LoadingBundle.LoadMode.Invalid;
	public Action<LoadResult> OnAsyncResult;

	public LoadingReference()
	{
		_handle = null;
		_loadMode = LoadingBundle.LoadMode.Invalid;
	}

	internal LoadingHandle handle
	{
		get
		{
			return _handle;
		}
	}

	public LoadingBundle.LoadMode loadMode
	{
		get {
			return _loadMode;
		}
	}

	public bool isValid
	{
		get {
			return _handle != null;
		}
	}

	/// <summary>
	/// With no handle both isLoaded and isLoading are false, which callers read as a failed load.
	/// </summary>
	public bool isLoaded
	{
		get {
			return _handle != null && _handle.asset != null;
		}
	}

	public bool isLoading
	{
		get {
			return _handle != null && _handle.asset == null;
		}
	}

	public Object asset
	{
		get {
			return _handle != null ? _handle.asset : null;
		}
	}

	public string name
	{
		get {
			return _handle != null ? _handle.name : null;
		}
	}

	public T GetAsset<T>() where T : Object
	{
		return asset as T;
	}

	public void LoadImmediate(string name, Type type)
	{
		LoadingHandle handle = LoadingManager.instance.GetHandle(name, type);
		LoadImmediate(handle);
	}
	
	public void LoadAsync(string name, Type type)
	{
		LoadingHandle handle = LoadingManager.instance.GetHandle(name, type);
		LoadAsync(handle);
	}
	
	public void LoadImmediate(LoadingHandle handle)
	{
		SetHandle(handle, LoadingBundle.LoadMode.Immediate);
	}
	
	public void LoadAsync(LoadingHandle handle)
	{
		SetHandle(handle, LoadingBundle.LoadMode.Async);
	}

	public void Unload()
	{
		if (_handle != null)
		{
			// A handle loaded by another reference's immediate load may not have announced its
			// result yet, so the subscription goes in every state.
			_handle.OnHandleAsyncResult -= HandleAsyncResult;
			_handle.Unload(this);
			_handle = null;
			_loadMode = LoadingBundle.LoadMode.Invalid;
		}
	}

	public void Dispose()
	{
		Unload();
	}

	/// <summary>
	/// A null handle unloads and, in async mode, reports InvalidAsset at once. Asking again for the
	/// same Loaded handle keeps it and, in async mode, repeats Loaded; anything else gives up the
	/// old handle before taking the new one.
	/// </summary>
	private void SetHandle(LoadingHandle handle, LoadingBundle.LoadMode mode)
	{
		if (handle == null)
		{
			Unload();
			if (OnAsyncResult != null && mode == LoadingBundle.LoadMode.Async)
			{
				OnAsyncResult.Invoke(LoadResult.InvalidAsset);
			}
		}
		else if (_handle == handle && _handle.state == LoadingHandle.HandleState.Loaded)
		{
			if (mode == LoadingBundle.LoadMode.Async)
			{
				if (OnAsyncResult != null)
				{
					OnAsyncResult.Invoke(LoadResult.Loaded);
				}
			}
		}
		else
		{
			Unload();

			_handle = handle;
			_loadMode = mode;
			if (mode == LoadingBundle.LoadMode.Async)
			{
				_handle.OnHandleAsyncResult += HandleAsyncResult;
			}

			_handle.Load(this);
		}
	}

	/// <summary>
	/// A failed result drops the handle before OnAsyncResult runs, so listeners see isValid as
	/// false.
	/// </summary>
	private void HandleAsyncResult(LoadResult result)
	{
		_handle.OnHandleAsyncResult -= HandleAsyncResult;
		if (result != LoadResult.Loaded)
		{
			Unload();
		}
		
		if (OnAsyncResult != null)
		{
			OnAsyncResult.Invoke(result);
		}
	}

	public T Instanciate<T>() where T : Object
	{
		return Object.Instantiate(this.GetAsset<T>()) as T;
	}
}
}
