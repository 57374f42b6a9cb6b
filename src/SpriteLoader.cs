/*
 * Shows a sprite picked by name on a target that each subclass provides, loading it through a
 * LoadingReference with fallbacks. A load tries the requested name, then the alternate, then the
 * "invisible" sprite. Async loads first show the alternate or the sprite kept at Awake; OnLoadDone
 * then runs the same fallback chain and reapplies any stored material. In edit mode Awake loads at
 * once instead.
 */
using UnityEngine;

namespace Bellanor
{
[ExecuteInEditMode()]
public abstract class SpriteLoader : MonoBehaviour, IEditorDataCallback
{
	private     LoadingReference _imageReference = new LoadingReference();
	
	public 		string imageName;						// set these from Inspector or somewhere
	public 		string alternateImageName;				// set these from Inspector or somewhere
	private 	string _requestedImageName;
	private 	string _requestedAlternateName;
	
	private 	Sprite _initialSprite;
	private 	Material	_material;

	
	protected abstract void SetTargetSprite(Sprite sprite); // and this is your implementation to actually provide sprite property
	protected abstract void SetTargetMaterial(Material material); // and this is your implementation to actually provide material property
	public abstract Sprite GetTargetSprite();   // and this too
	
	public string requestedImageName{
		get
		{
			return _requestedImageName;
		}
	}

	/// <summary>
	/// In play mode the target's current sprite, or the "invisible" texture when it has none, is
	/// kept to show while async loads are pending and after Unload.
	/// </summary>
	protected virtual void Awake() 
	{
		if (Application.isEditor && !Application.isPlaying)
		{
			LoadImmediate();
		}
		else
		{
			Sprite sprite = GetTargetSprite();
			if (sprite == null)
			{
				sprite = Game.instance.assets.GetTexture("invisible");
			}
			_initialSprite = sprite;
		}
	}
	
	void OnDestroy()
	{
		_imageReference.Dispose();
		_imageReference = null;
		_material = null;
	}

	public void LoadImmediate()
	{
		if (imageName != null && imageName != string.Empty)
		{
			if (alternateImageName != null && alternateImageName != string.Empty)
			{
				LoadImmediate(imageName, alternateImageName);
			}
			else
			{
				LoadImmediate(imageName);
			}
		}
	}
	
	public void LoadImmediate(string name)
	{
		LoadImmediate(name, null);
	}
	
	public void LoadImmediate(string name, string alternate)
	{
		// Returns early when the same name was last requested and something, possibly a fallback,
		// is loaded.
		if (_imageReference.isLoaded && _requestedImageName == name)
		{
			return;
		}
		_requestedImageName = name;
		_requestedAlternateName = alternate;
		_imageReference.LoadImmediate(name, typeof(Sprite));
		if (_requestedAlternateName != null && !_imageReference.isLoaded)
		{
			_imageReference.LoadImmediate(alternate, typeof(Sprite));
		}
		if (!_imageReference.isLoaded)
		{
			_imageReference.LoadImmediate("invisible", typeof(Sprite));
		}
		SetTargetSprite(_imageReference.GetAsset<Sprite>());
	}
	
	public void SetMaterial(Material material)
	{
	    _material = material;
		SetTargetMaterial(material);
	}

	public void LoadAsync()
	{
		if (imageName != null && imageName != string.Empty)
		{
			if (alternateImageName != null && alternateImageName != string.Empty)
			{
				LoadAsync(imageName, alternateImageName);
			}
			else
			{
				LoadAsync(imageName);
			}
		}
	}

	public void LoadAsync(string name)
	{
		LoadAsync(name, null);
	}

	public void LoadAsync(string name, string alternate)
	{
		// Checks isValid rather than isLoaded, so a repeat request for the same name is also
		// ignored while it is still pending.
		if (_imageReference.isValid && _requestedImageName == name )
		{
			return;
		}

		
		_requestedImageName = name;
		_requestedAlternateName = alternate;
		
		LoadingHandle handle = LoadingManager.instance.GetHandle(name, typeof(Sprite));
		
		// An asset already in memory is taken right away and shown without a placeholder.
		if (handle != null && handle.isLoaded)
		{
			_imageReference.LoadImmediate(handle);
			OnLoadDone();
		}
		else
		{
		    if (_requestedAlternateName == null)
		    {
                SetTargetSprite(_initialSprite);
		    }
		    else
		    {
		        _imageReference.LoadImmediate(alternate, typeof(Sprite));
                SetTargetSprite(_imageReference.GetAsset<Sprite>());
		    }
			// The subscription must come before LoadAsync, because a missing handle reports
			// InvalidAsset synchronously inside that call.
			_imageReference.OnAsyncResult += OnLoadAsync;
			_imageReference.LoadAsync(handle);
		}
	}
	
	public void Unload()
	{
		_imageReference.Unload();
		SetTargetSprite(_initialSprite);
	}
	
	private void OnLoadAsync(LoadResult result)
	{
		_imageReference.OnAsyncResult -= OnLoadAsync;
		OnLoadDone();
	}
	
	private void OnLoadDone()
	{
		// Unity's overloaded equality treats a destroyed component as null, so a result that
		// arrives after destruction is ignored.
		if (this == null)
		{
			return;
		}
		if (!_imageReference.isLoaded && _requestedAlternateName != null)
		{
			_imageReference.LoadImmediate(_requestedAlternateName, typeof(Sprite));
		}
		if (!_imageReference.isLoaded)
		{
			_imageReference.LoadImmediate("invisible", typeof(Sprite));
		}
		SetTargetSprite(_imageReference.GetAsset<Sprite>());
		
		if (_material != null)
		{
			SetTargetMaterial(_material);
		}
	}
	
	public void OnEditorWillSave()
	{
	
	}
}
}
