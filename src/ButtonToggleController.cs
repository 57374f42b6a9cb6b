/*
 * A button with an on/off state whose setter swaps the sprite, animation and font material to
 * match. Awake captures the normal and pressed sprites when the button uses sprite swap. A click
 * fires onToggle with this button, then either flips the state (isSingleToggle) or only switches
 * it on, then fires onToggled.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
  public class ButtonToggleController : ButtonController
  {
    private Sprite _up;
    private Sprite _down;

    public AnimationClip animUp;
    public AnimationClip animDown;

    public Material selectedFont;
    public Material unselectedFont;

    public bool isSingleToggle;
    public Action<ButtonToggleController> onToggle;
    public Action onToggled;
    
    private bool _isToggled;

    private bool _isEnabled;
    public Action onEnabled;

    public bool isToggled
    {
      get { return _isToggled; }
      set
      {
        // Visuals refresh only on a real change, except that a single toggle re-applies them even
        // when the value is unchanged.
        if (_isToggled != value || isSingleToggle)
        {
          _isToggled = value;

          // The swap needs both sprites, which Awake captures only under sprite-swap transitions.
          if (_button.transition == Selectable.Transition.SpriteSwap && _down != null && _up != null)
          {
            sprite = _isToggled ? _down : _up;
          }

          if (animUp != null && animDown != null)
          {
            // StopAll keeps the opposite clip from continuing under the new one.
            _animation.Play(_isToggled ? animDown.name : animUp.name, PlayMode.StopAll);
          }

          if (buttonText != null)
          {
            buttonText.fontSharedMaterial = _isToggled ? selectedFont : unselectedFont;
          }
        }
      }
    }

    public bool isEnabled
    {
      get { return _isEnabled; }
      set
      {
        // Fires onEnabled on every assignment, even when the value is the same.
        _isEnabled = value;
        Utils.Fire(onEnabled);
      }
    }

    protected override void Awake()
    {
      base.Awake();

      if (_button.transition == Selectable.Transition.SpriteSwap)
      {
        _up = sprite;
        // The button's pressed sprite is reused as the toggled-on look.
        _down = _button.spriteState.pressedSprite;
      }
    }

    protected override void OnClick()
    {
      base.OnClick();

      // Listeners run before this button's own state change, so any value they set is then flipped
      // or kept by the branch below.
      Utils.Fire(onToggle, this);

      // When not a single, always set, when a single, toggle
      if (isSingleToggle)
      {
        isToggled = !_isToggled;
      }
      else if (!isToggled)
      {
        isToggled = true;
      }

      Utils.Fire(onToggled);
    }
  }
}
