/*
 * Wraps the uGUI Button on the same GameObject and keeps its look in step with its interactable
 * state. Component references are cached in Awake and also fetched on demand by the getters, so
 * they work before Awake has run. Setting interactable calls SetMaterial, which desaturates the
 * image, toggles shadows, outlines and listed objects, and swaps text materials. Each click plays
 * an optional sound and a touch impact through WindowManager.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Bellanor
{
[ExecuteInEditMode]
[RequireComponent(typeof(Animation))]
[RequireComponent(typeof(Shadow))]
[RequireComponent(typeof(Image))]
[RequireComponent(typeof(Button))]
public class ButtonController : UIBehaviour
{
    protected Image _image;
    protected Button _button;
    protected Shadow _shadow;
    public TMPro.TextMeshProUGUI buttonText;
    public TMPro.TextMeshProUGUI buttonTitle;
    public Image[] imagesToDesaturate;
    public GameObject[] gameobjectsToDisable;
    public bool playSound;
    public eSoundId sound;
    public TouchImpactControl.Type touchImpactType;
    public Material textDisabled;
    public Material desaturate;
    /// <summary>
    /// The materials the text and title go back to when re-enabled. Awake fills them from the
    /// current font materials only if the setters below have not already supplied one.
    /// </summary>
    protected Material _textNormal;
    protected Material _titleNormal;

    public Material textNormal
    {
        set
        {
            _textNormal = value;
        }
    }

    public Material titleNormal
    {
        set
        {
            _titleNormal = value;
        }
    }
    public AnimationClip buttonDown;
    public AnimationClip buttonUp;
    /// <summary>
    /// The shadow's authored enabled state. Re-enabling the button turns the shadow back on only if
    /// it was on to begin with.
    /// </summary>
    private bool _isShadowEnabled;
    protected Animation _animation;
    /// <summary>
    /// The image material captured in Awake, restored by SetMaterial when the button becomes
    /// interactable.
    /// </summary>
    private Material _defaultMaterial;

    /// <summary>
    /// The setter restyles at once, so callers only need to set this property for the visuals to
    /// follow.
    /// </summary>
    public bool interactable
    {
        get { return button.interactable; }
        set
        {
            button.interactable = value;
            SetMaterial();
        }
    }

    public string text
    {
        get
        {
            if (buttonText != null)
            {
                return buttonText.text;
            }
            return null;
        }
        set
        {
            if (buttonText != null)
            {
                buttonText.text = value;
            }
        }
    }

    public string title
    {
        get
        {
            if (buttonTitle != null)
            {
                return buttonTitle.text;
            }
            return null;
        }
        set
        {
            if (buttonTitle != null)
            {
                buttonTitle.text = value;
            }
        }
    }

    public Material titleMaterial
    {
        set
        {
            if (buttonTitle != null)
            {
                buttonTitle.fontSharedMaterial = value;
            }
        }
    }

    public Sprite sprite
    {
        get { return image.sprite; }
        set { image.sprite = value; }
    }

    public SpriteState spriteState
    {
        get { return button.spriteState; }
        set { button.spriteState = value; }
    }

    public Button.ButtonClickedEvent onClick
    {
        get { return button.onClick; }
    }

    public Button button
    {
        get
        {
            if (_button == null)
            {
                _button = GetComponent<Button>();
            }
            return _button;
        }
    }

    public Image image
    {
        get
        {
            if (_image == null)
            {
                _image = GetComponent<Image>();
            }
            return _image;
        }
    }

    public Shadow shadow
    {
        get
        {
            if (_shadow == null)
            {
                _shadow = GetComponent<Shadow>();
                // The authored shadow state is recorded here too, so it is correct even when the
                // shadow is first reached through this getter.
                _isShadowEnabled = _shadow.enabled;
            }
            return _shadow;
        }
    }

    public string userData { get; set; }

    protected override void Awake()
    {
        base.Awake();

        _button = GetComponent<Button>();
        _image = GetComponent<Image>();
        _defaultMaterial = _image.material;
        _shadow = GetComponent<Shadow>();
        _isShadowEnabled = _shadow.enabled;
        _animation = GetComponent<Animation>();

        // A material given through textNormal before Awake is kept; only a missing one is taken
        // from the current text.
        if (_textNormal == null && buttonText != null)
        {
            _textNormal = buttonText.fontSharedMaterial;
        }

        if (_titleNormal == null && buttonTitle != null)
        {
            _titleNormal = buttonTitle.fontSharedMaterial;
        }
    }

    protected override void Start()
    {
        base.Start();
        SetMaterial();
        button.onClick.AddListener(OnClick);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        // Uses the field set in Awake rather than the lazy getter.
        _button.onClick.RemoveListener(OnClick);
    }

    protected void SetMaterial()
    {
        // With sprite-swap transitions that define a disabled sprite, that sprite already shows
        // the disabled look. The image material and shadow are then left alone.
        if (button.transition != Selectable.Transition.SpriteSwap ||
            button.spriteState.disabledSprite == null)
        {
            image.material = interactable ? _defaultMaterial : desaturate;
            shadow.enabled = interactable && _isShadowEnabled;
        }

        if (buttonText != null && textDisabled != null)
        {
            // When interactable, the normal material is restored only if the text currently has
            // textDisabled. Any other material set elsewhere, for example through titleMaterial,
            // is kept.
            buttonText.fontSharedMaterial = interactable ? (buttonText.fontSharedMaterial == textDisabled ? _textNormal : buttonText.fontSharedMaterial) : textDisabled;
        }

        if (buttonTitle != null && textDisabled != null)
        {
            buttonTitle.fontSharedMaterial = interactable ? (buttonTitle.fontSharedMaterial == textDisabled ? _titleNormal : buttonTitle.fontSharedMaterial) : textDisabled;
        }

        foreach (Image i in imagesToDesaturate)
        {
            // When re-enabled, these images get a null material rather than the material they had
            // before.
            i.material = interactable ? null : desaturate;

            Shadow ishad = i.gameObject.GetComponent<Shadow>();
            if (ishad != null)
            {
                ishad.enabled = interactable;
            }

            var outline = i.gameObject.GetComponent<Outline>();
            if (outline != null)
            {
                outline.enabled = interactable;
            }
        }

        foreach (GameObject i in gameobjectsToDisable)
        {
            i.SetActive(interactable);
        }
    }

    /// <summary>
    /// Virtual so subclasses can extend the click. Start registers it once and OnDestroy removes
    /// it.
    /// </summary>
    protected virtual void OnClick()
    {
        if (playSound)
        {
            Game.instance.soundManager.PlaySound(sound);
        }

        WindowManager.instance.touchImpactControl.Impact(touchImpactType);
    }
}
}
