/*
 * Shows a clickable bubble whose foreground sprite is loaded asynchronously by name and drawn over
 * a background sprite. Start reparents the inner image under the bubble and the bubble under
 * parent, then creates the loader and requests whatever name UpdateInnerImage has stored.
 * OnInnerLoaded applies the sprite, material and tint once loading finishes. _isVisible tracks
 * visibility: ScaleIn and PopIn set it, ScaleOut clears it, and OnEnable replays the pop-in for a
 * bubble still marked visible.
 */
namespace Bellanor
{
  using UnityEngine;

  public class AiBubble : InputBehaviour
  {
    public delegate void ClickEvent();

    private LoadingReference _innerSprite;
    private Animator _animation;
    private string _innerImageName;
    private bool _useOutline;

    /// <summary>
    /// Background image.
    /// </summary>
    public SpriteRenderer bubbleImage;

    /// <summary>
    /// Foreground image.
    /// </summary>
    public GameObject innerImage;

    /// <summary>
    /// Parent object.
    /// </summary>
    public Transform parent;

    public const string SCALE_IN_TRIGGER_NAME = "scaleIn";
    public const string SCALE_OUT_TRIGGER_NAME = "scaleOut";
    public const string IDLE_STATE_NAME = "idle";

    public ClickEvent OnClick;
    public Material defaultMaterial;
    public Material glow;
    private Material _glow;

    /// <summary>
    /// Unsubscribes before disposing, so the loader no longer calls OnInnerLoaded on this destroyed
    /// bubble.
    /// </summary>
    protected virtual void OnDestroy()
    {
      if (this._innerSprite != null)
      {
        this._innerSprite.OnAsyncResult -= OnInnerLoaded;
        this._innerSprite.Dispose();
        this._innerSprite = null;
      }
    }

    private Animator anim
    {
      get
      {
        if (_animation == null)
        {
          _animation = GetComponent<Animator>();
        }
        return _animation;
      }
    }

    /// <summary>
    /// A failed load falls back to the sprite named "invisible", loaded synchronously, so the
    /// assert expects a loaded asset either way. The glow copy is used only when useOutline was
    /// requested, and the inner image takes the bubble's current tint.
    /// </summary>
    private void OnInnerLoaded(LoadResult result)
    {
      if (result != LoadResult.Loaded)
      {
        Debug.Warning("Cannot load image: {0}", _innerImageName);
        _innerSprite.LoadImmediate("invisible", typeof(Sprite));
      }
      Debug.Assert(_innerSprite.isLoaded);

      SpriteRenderer sprRend = innerImage.GetComponent<SpriteRenderer>();
      sprRend.sprite = _innerSprite.GetAsset<Sprite>();

      if (_glow != null)
      {
        _glow.SetFloat("_TextureWidth", sprRend.sprite.texture.width);
        _glow.SetFloat("_TextureHeight", sprRend.sprite.texture.height);
      }
      sprRend.material = (_useOutline && _glow != null) ? _glow : defaultMaterial;
      innerImage.renderer.material.color = this.renderer.material.color;
    }

    #region Unity lifecycle
    protected override void Start()
    {
      base.Start();
      // Works on a copy of the glow material, so the texture size set in OnInnerLoaded stays per
      // bubble instead of changing the shared asset.
      if (glow)
      {
        _glow = Instantiate(glow) as Material;
        _glow.SetColor("_GlowColor", Color.black);
        _glow.SetFloat("_SamplingOffset", 2);
      }

      innerImage.transform.parent = transform;
      innerImage.transform.localPosition = _position;
      innerImage.transform.localScale = _scale;

      // The world position and scale read here are reapplied as local values under parent.
      Vector3 pos = transform.position;
      Vector3 scale = transform.localScale;

      transform.parent = parent;
      transform.localPosition = pos;
      transform.localScale = scale;

      _innerSprite = new LoadingReference();
      _innerSprite.OnAsyncResult += OnInnerLoaded;

      // Names given to UpdateInnerImage before Start are stored but not loaded, because the loader
      // did not exist yet; this call requests them.
      UpdateInnerImageInternal();
    }

    private bool _isVisible;

    private void OnEnable()
    {
      if (_isVisible)
      {
        PopInInternal();
      }
    }

    private Vector3 _position = new Vector3(0.0f, 0.3f, -0.2f);
    private Vector3 _scale = new Vector3(0.6f, 0.6f, 1f);
    private int _idleStateId = Animator.StringToHash("Base Layer.Idle");
    #endregion

    #region Public methods
    /// <summary>
    /// Begin the scale in animation.
    /// </summary>
    public void ScaleIn()
    {
      if (_isVisible) return;

      gameObject.SetActive(true);
      this._isVisible = true;
      this.anim.SetTrigger(SCALE_IN_TRIGGER_NAME);

      // The inner image is reattached and reset to the stored offset and scale on every scale-in.
      innerImage.transform.parent = transform;
      innerImage.transform.localPosition = _position;
      innerImage.transform.localScale = _scale;
      if (Game.instance.views.IsIdle())
      {
        Game.instance.soundManager.PlaySound(eSoundId.eSFX_Bubble, null, eSoundId.eInvalidSoundId, 1f, 1f);
      }
    }

    public void UpdateInnerImage(string newImageName, bool useOutline = false)
    {
      // Reloads only when the name changes, so passing the current name with a different
      // useOutline changes nothing.
      if (newImageName != _innerImageName)
      {
        _innerImageName = newImageName;
        _useOutline = useOutline;
        UpdateInnerImageInternal();
      }
    }

    private void UpdateInnerImageInternal()
    {
      if (null != _innerSprite
        && _innerImageName != null)
      {
        _innerSprite.LoadAsync(_innerImageName, typeof(Sprite));
      }
    }

    private void OnPartLoaded(LoadResult result)
    {
      if (result != LoadResult.Loaded)
      {
        return;
      }
    }

    public void UpdateInnerImageScale(Vector3 scale)
    {
      _scale = scale;
      innerImage.transform.localScale = _scale;
    }

    public void PopIn()
    {
      if (_isVisible) return;
      PopInInternal();
    }

    private void PopInInternal()
    {
      gameObject.SetActive(true);
      _isVisible = true;

      // Jumps straight to idle (zero fade, layer 0) at a random normalized time between 0 and 1,
      // so several bubbles do not play in step.
      anim.CrossFade(_idleStateId, 0, 0, Random.Range(0, 1f));
    }

    /// <summary>
    /// Begin the scale out animation.
    /// </summary>
    public void ScaleOut()
    {
      if (!_isVisible) return;
      _isVisible = false;
      this.anim.SetTrigger(SCALE_OUT_TRIGGER_NAME);
    }

    /// <summary>
    /// Called when mouse released on click.
    /// </summary>
    protected override void OnInputMouseUpAsButton()
    {
      if (OnClick != null)
      {
        OnClick.Invoke();
      }
    }

    /// <summary>
    /// The inner image is tinted only after Start creates the loader; before that, OnInnerLoaded
    /// copies this colour when the sprite arrives.
    /// </summary>
    public void SetColor(Color c)
    {
      this.renderer.material.color = c;
      if (_innerSprite != null)
      {
        innerImage.renderer.material.color = c;
      }
    }
    #endregion
  }
}
