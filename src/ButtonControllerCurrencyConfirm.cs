/*
 * Turns a ButtonController into a two-step currency button. When the user can afford the cost,
 * Activate changes the button to a confirm skin, shows a cancel button and adds OnConfirm as a
 * click listener. The next click runs the callback, and cancel simply undoes the change.
 * ChangeSkin saves the title and up sprite before switching and restores them afterwards. The
 * sprite state it restores is the one captured in Awake.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
[RequireComponent(typeof(ButtonController))]
public class ButtonControllerCurrencyConfirm : Control
{
    public Button cancelButton;
    public Sprite buttonUp;
    public Sprite buttonDown;
    private ButtonController _btnController;
    private Sprite _prevButtonUp;
    /// <summary>
    /// Captured once in Awake, so any sprite state set later is replaced by this one when confirm
    /// mode ends.
    /// </summary>
    private SpriteState _prevSpriteState;
    /// <summary>
    /// Only pressedSprite is assigned, so the other states stay unset while in confirm mode.
    /// </summary>
    private SpriteState _confirmSS;

    public enum Type
    {
        Gems,
        Gold,
    }

    private string _prevTitle;
    private Action _onConfirm;
    /// <summary>
    /// Prevents a second Activate from overwriting the saved title with the confirm text and adding
    /// OnConfirm twice.
    /// </summary>
    private bool _isActive;

    protected override void Awake()
    {
        base.Awake();
        _btnController = GetComponent<ButtonController>();
        _prevSpriteState = _btnController.button.spriteState;
        _confirmSS = new SpriteState();
        _confirmSS.pressedSprite = buttonDown;
    }

    protected override void Start()
    {
        base.Start();
        cancelButton.onClick.AddListener(OnCancel);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        cancelButton.onClick.RemoveListener(OnCancel);
    }

    public void Activate(Type type, long cost, Action onConfirm)
    {
        if (!_isActive)
        {
            if (type == Type.Gems)
            {
                if (Game.instance.user.Gems >= cost)
                {
                    _isActive = true;
                    _onConfirm = onConfirm;
                    ChangeSkin(true);
                    cancelButton.gameObject.SetActive(true);
                    _btnController.onClick.AddListener(OnConfirm);
                }
                else
                {
                    // Only the gems path shows a popup when funds are short; a short gold balance
                    // leaves the button unchanged.
                    PopupUtils.MissingGemsShow(false);
                }
            }
            else if (type == Type.Gold)
            {
                if (Game.instance.user.Gold >= cost)
                {
                    _isActive = true;
                    _onConfirm = onConfirm;
                    ChangeSkin(true);
                    cancelButton.gameObject.SetActive(true);
                    _btnController.onClick.AddListener(OnConfirm);
                }
            }
        }
    }

    private void OnCancel()
    {
        if (_isActive)
        {
            _isActive = false;
            ChangeSkin(false);
            cancelButton.gameObject.SetActive(false);
            _btnController.onClick.RemoveListener(OnConfirm);
        }
    }

    private void OnConfirm()
    {
        // The callback runs before the skin is restored and the listener removed.
        Utils.Fire(_onConfirm);
        _isActive = false;
        ChangeSkin(false);
        cancelButton.gameObject.SetActive(false);
        _btnController.onClick.RemoveListener(OnConfirm);
    }

    private void ChangeSkin(bool isConfirm)
    {
        if (isConfirm)
        {
            // Saved on every activation, so the restore brings back whatever title and sprite the
            // button had just before.
            _prevTitle = _btnController.title;
            _prevButtonUp = _btnController.sprite;
            _btnController.sprite = buttonUp;
            _btnController.spriteState = _confirmSS;
            _btnController.title = Game.instance.text.GetText("confirm", true);
        }
        else
        {
            _btnController.title = _prevTitle;
            _btnController.sprite = _prevButtonUp;
            _btnController.spriteState = _prevSpriteState;
        }
    }
}
}
