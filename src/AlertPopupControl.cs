/*
 * Shows a configurable alert popup and reports what the user chose. Show clones the prefab, stores
 * the Config and registers the clone with WindowManager. Start then builds the view from that
 * Config: an image, a title, one kind of body content, up to two buttons, the exit button and an
 * optional child prefab. The button listeners run the caller's actions and close the window
 * through OnExit, which removes it the same way Show added it. When the popup is destroyed,
 * config.onExit runs only if no button action ran.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
public class AlertPopupControl : Control
{
    public ImageLoader topImage;
    public TMPro.TextMeshProUGUI title;
    public RectTransform content;
    public TMPro.TextMeshProUGUI body;
    public TMPro.TextMeshProUGUI topBody;
    public TMPro.TextMeshProUGUI bottomBody;
    public InputField inputField;
    public Text inputPlaceholder;
    public TMPro.TextMeshProUGUI inputInfo;
    public Material[] qualitiesMat;
    public ButtonController exitButton;
    public ButtonController positiveButton;
    public ButtonController positiveButton2;
    public ButtonController negativeButton;
    public ButtonController goldButton;
    public ButtonController gemsButton;
    public ConfirmGemsPurchaseControl gemsConfirm;
    public ButtonController customButton;
    public ImageLoader customButtonImage;
    public RectTransform progressRect;
    public TMPro.TextMeshProUGUI progressText;
    public Slider progressBar;
    public TMPro.TextMeshProUGUI progressDescription;
    /// <summary>
    /// Set by OnExit so Update stops calling the per-frame callbacks while the window is being
    /// removed.
    /// </summary>
    private bool _isClosing;
    /// <summary>
    /// Becomes true when a button action runs. OnDestroy reads it, so onExit means the popup closed
    /// with no action taken.
    /// </summary>
    private bool _hasInteracted;
    /// <summary>
    /// Counts buttons that InitButton has mapped to a control, in any mode. It decides which of the
    /// two positive slots a Positive button gets.
    /// </summary>
    private int _btnCount;

    public enum Option
    {
        Positive,
        Negative,
    }

    public class Button
    {
        public enum Mode
        {
            Positive,
            Negative,
            Gold,
            Gems,
            Custom,
        }

        public string name;
        public Mode mode;
        public UnityEngine.Events.UnityAction action;
        public string text;
        public long gemsCost;
        public long goldCost;
        public string customImage;

        /// <summary>
        /// Combined with the control's own state in InitButton, so it can only turn a button off,
        /// never force it on.
        /// </summary>
        public bool interactable = true;
        public bool active = true;
    }

    public class Config
    {
        public bool isSystem;
        public bool ignoreBlur;
        public bool ignoreUnselect;

        public string name;
        /// <summary>
        /// Because this defaults to true, a non-system popup opens full screen unless the caller
        /// clears it.
        /// </summary>
        public bool isFullscreen = true;
        public bool showExit = true;
        public bool canExit = true;
        public bool closeOnAction = true;
        public string topImage;
        public string title;
        public string body;
        public string inputPlaceholder;
        public string inputInfo;
        public InputField.CharacterValidation inputValidation;
        public int inputLimit;
        public bool useProgress;
        public bool useInput;
        public string topBody;
        public string bottomBody;
        public Material bottomBodyMat;
        public Action onExit;
        public Button button1;
        public Button button2;
        public Action update;
        public Action<AlertPopupControl> updateObj;
        public ObjectControl prefab;
        public object prefabData;
    }

    /// <summary>
    /// Must be set before Start runs, because Start, OnDestroy, Update and the listeners all read
    /// it without checking for null.
    /// </summary>
    public Config config { get; set; }

    public static AlertPopupControl Show(Config config)
    {
        var control = Control.Clone(WindowManager.instance.PopupsControls.AlertPopupPrefab);
        control.config = config;
        // isSystem is checked first, so a system popup ignores isFullscreen. OnExit uses the same
        // order, so removal matches registration.
        if (config.isSystem)
        {
            WindowManager.instance.SetSystemPopupWindow(control, config.ignoreBlur, config.ignoreUnselect);
        }
        else if (config.isFullscreen)
        {
            WindowManager.instance.SetFullScreenWindow(control, config.ignoreBlur, config.ignoreUnselect);
        }
        else
        {
            WindowManager.instance.SetPopupWindow(control, config.ignoreBlur, config.ignoreUnselect);
        }

        return control;
    }

    protected override void Start()
    {
        base.Start();
        // The image is loaded only when a path is given and the loading manager is ready;
        // otherwise the slot is hidden.
        if (!string.IsNullOrEmpty(config.topImage) && LoadingManager.instance.isInitialized())
        {
            topImage.LoadAsync(config.topImage);
        }
        else
        {
            topImage.gameObject.SetActive(false);
        }

        title.text = config.title;
        // The content kinds are exclusive and checked in this order. A non-empty body wins over
        // progress, progress over input, and the top/bottom texts are used only when none of the
        // others apply.
        if (!string.IsNullOrEmpty(config.body))
        {
            body.text = config.body;
        }
        else if (config.useProgress)
        {
            progressRect.gameObject.SetActive(true);
        }
        else if (config.useInput)
        {
            inputField.gameObject.SetActive(true);
            inputField.characterLimit = config.inputLimit;
            inputField.characterValidation = config.inputValidation;
            inputPlaceholder.text = config.inputPlaceholder;
            inputInfo.text = config.inputInfo;
        }
        else
        {
            topBody.text = config.topBody;
            bottomBody.text = config.bottomBody;
            bottomBody.fontSharedMaterial = config.bottomBodyMat;
        }

        // button1 is set up before button2, so with two Positive buttons the first gets
        // positiveButton and the second gets positiveButton2.
        InitButton(config.button1);
        InitButton(config.button2);

        exitButton.onClick.AddListener(OnExit);
        // This turns off window closing for the whole WindowManager while the popup exists.
        // OnDestroy sets it back.
        if (!config.canExit)
        {
            WindowManager.instance.disableClose = true;
        }
        exitButton.gameObject.SetActive(config.showExit);

        if (config.prefab != null)
        {
            var obj = Clone(config.prefab);
            obj.data = config.prefabData;
            obj.SetParent(content);
        }

        if (!string.IsNullOrEmpty(config.name))
        {
            gameObject.name = config.name;
        }

        Game.instance.soundManager.PlaySound(eSoundId.eSFX_MenuOpen);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        // Undoes the global close lock that Start set for this popup.
        if (!config.canExit)
        {
            WindowManager.instance.disableClose = false;
        }

        if (!_hasInteracted)
        {
            Utils.Fire(config.onExit);
        }
    }

    private void InitButton(Button btn)
    {
        if (btn == null)
        {
            return;
        }

        ButtonController control = null;
        switch (btn.mode)
        {
            case Button.Mode.Positive:
                // _btnCount counts every button already mapped, not only positive ones. For
                // example, button1 Negative and button2 Positive puts button2 on positiveButton2.
                control = _btnCount == 0 ? positiveButton : positiveButton2;
                break;
            case Button.Mode.Negative:
                control = negativeButton;
                break;
            case Button.Mode.Gold:
                control = goldButton;
                // Disabled when the user cannot afford the cost. The later AND with
                // btn.interactable keeps it disabled even if the config says interactable.
                control.interactable = Game.instance.user.Gold >= btn.goldCost;
                break;
            case Button.Mode.Gems:
                control = gemsButton;
                // The Gems button gets its own listener, and the generic listener below is skipped
                // for it. A zero cost with an action runs at once, an affordable cost opens the
                // confirm dialog, and any other case shows the missing-gems popup.
                control.onClick.AddListener(() =>
                {
                    if (btn.gemsCost == 0 && btn.action != null)
                    {
                        _hasInteracted = true;
                        btn.action();
                        if (config.closeOnAction)
                        {
                            OnExit();
                        }
                    }
                    else if (Game.instance.user.Gems >= btn.gemsCost)
                    {
                        gemsConfirm.gameObject.SetActive(true);
                        // The action runs and the popup closes only on Confirm; any other result
                        // leaves the popup open.
                        gemsConfirm.Init(result =>
                        {
                            if (result == ConfirmGemsPurchaseControl.DialogResult.Confirm && btn.action != null)
                            {
                                _hasInteracted = true;
                                btn.action();
                                if (config.closeOnAction)
                                {
                                    OnExit();
                                }
                            }
                        });
                    }
                    else
                    {
                        PopupUtils.MissingGemsShow(false);
                    }
                });
                break;
            case Button.Mode.Custom:
                control = customButton;
                customButtonImage.LoadAsync(btn.customImage);
                break;
            default:
                break;
        }

        if (control != null)
        {
            // Counted only when a control was found, so a null button or an unmapped mode does not
            // shift the positive-slot choice.
            _btnCount++;
            control.gameObject.SetActive(btn.active);
            control.text = btn.text;
            if (btn.mode != Button.Mode.Gems)
            {
                // With no action, closeOnAction still closes the popup but _hasInteracted stays
                // false, so onExit will fire.
                control.onClick.AddListener(() =>
                {
                    if (btn.action != null)
                    {
                        _hasInteracted = true;
                        btn.action();
                    }
                    if (config.closeOnAction)
                    {
                        OnExit();
                    }
                });
            }
            // Reads the control's current state first, so the affordability check set above for
            // Gold is preserved.
            control.interactable = control.interactable && btn.interactable;
            if (!string.IsNullOrEmpty(btn.name))
            {
                control.gameObject.name = btn.name;
            }
        }
    }

    private void OnExit()
    {
        _isClosing = true;
        if (config.isSystem)
        {
            WindowManager.instance.RemovePopupWindow(this);
        }
        else if (config.isFullscreen)
        {
            WindowManager.instance.RemoveCurrentFullScreenWindow();
        }
        else
        {
            WindowManager.instance.RemovePopupWindow();
        }
    }

    /// <summary>
    /// Runs the caller's per-frame hooks, passing this popup to updateObj, until OnExit begins
    /// closing.
    /// </summary>
    private void Update()
    {
        if (!_isClosing)
        {
            Utils.Fire(config.update);
            Utils.Fire(config.updateObj, this);
        }
    }
}
}
