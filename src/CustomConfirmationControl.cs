/*
 * Builds a dialog with a title and one cloned button per ButtonInfo. Each button shows its text
 * and invokes its callback when clicked. The menu-open sound plays once all buttons are added.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace Bellanor
{
  public class CustomConfirmationControl : Control
  {
    public class ButtonInfo
    {
      public string text;
      public UnityAction callback;
    }

    public TextMeshProUGUI title;
    public RectTransform content;
    public CustomConfirmationButtonControl buttonPrefab;

    public void Init(string title, List<ButtonInfo> buttons)
    {
      this.title.text = title;

      foreach (var buttonInfo in buttons)
      {
        // Each clone is configured before it is parented under content; calling Init again appends
        // more buttons and does not replace the existing ones.
        var instance = Clone(buttonPrefab, false);
        instance.button.text = buttonInfo.text;
        instance.button.onClick.AddListener(buttonInfo.callback);
        instance.SetParent(content);
      }

      Game.instance.soundManager.PlaySound(eSoundId.eSFX_MenuOpen);
    }
  }
}
