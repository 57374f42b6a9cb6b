/*
 * Plays a press-down clip on pointer down and a press-up clip on pointer up. Whatever clip is
 * running is stopped first, so each new clip starts from its beginning.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Bellanor
{
  public abstract class SelectableButtonControl : SelectableObjectControl, IPointerDownHandler, IPointerUpHandler
  {
    public Animation anim;
    public AnimationClip buttonDown;
    public AnimationClip buttonUp;
    public Button selectionButton;

    public void OnPointerDown(PointerEventData eventData)
    {
      if (anim.isPlaying)
      {
        anim.Stop();
      }

      anim.Play(buttonDown.name);
    }

    public void OnPointerUp(PointerEventData eventData)
    {
      if (anim.isPlaying)
      {
        anim.Stop();
      }

      anim.Play(buttonUp.name);
    }
  }
}
