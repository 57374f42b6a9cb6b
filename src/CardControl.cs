/*
 * Base for cards that fire onLongPress once the pointer has stayed down for more than one second.
 * Update accumulates the held time, _eventSent limits the check to once per press, and releasing
 * resets both.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Bellanor
{
  public abstract class CardControl : SelectableObjectControl, IPointerDownHandler, IPointerUpHandler
  {
    public Button selectionButton;
    public Action onLongPress;
    private bool _isPressed;
    private float _currentTime = 0f;
    private bool _eventSent = false;

    public virtual void OnPointerDown(PointerEventData eventData)
    {
      _isPressed = true;
    }

    public virtual void OnPointerUp(PointerEventData eventData)
    {
      _isPressed = false;
    }

    private void Update()
    {
      if (_isPressed)
      {
        _currentTime += Time.deltaTime;

        // The comparison is strict, so the event fires on the first frame after a full second.
        if (!_eventSent && _currentTime > 1.0f)
        {
          _eventSent = true;
          // A disabled button still marks the press as sent, so the event cannot fire later in the
          // same press.
          if (selectionButton.enabled)
            Utils.Fire(onLongPress);
        }
      }
      else
      {
        _eventSent = false;
        _currentTime = 0.0f;        
      }
    }


  }
}
