/*
 * Keeps a set of toggle buttons mutually exclusive. Each toggle's onToggle is routed to OnToggle,
 * which switches on the clicked toggle, switches off all others, records it as selected and fires
 * OnChange. Init runs from Start or from an earlier caller and subscribes only once.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Bellanor
{
  public class ButtonsToggleController : UIBehaviour
  {
    public ButtonToggleController[] toggles;
    public ButtonToggleController selected;

    public Action OnChange;
    private bool _hasBeenInit;

    protected override void Start()
    {
      base.Start();

      Init();
    }

    protected override void OnDestroy()
    {
      foreach (var toggle in toggles)
      {
        toggle.onToggle -= OnToggle;
      }

      selected = null;
    }

    public void Init()
    {
      if (_hasBeenInit)
      {
        return;
      }

      // With an empty array the flag stays false, so a later Init can run again once toggles are
      // filled in.
      _hasBeenInit = toggles.Length > 0;

      foreach (var toggle in toggles)
      {
        toggle.onToggle += OnToggle;
      }

      if (selected != null)
      {
        // Applies the preset selection at start, which also fires OnChange.
        OnToggle(selected);
      }
    }

    public void OnToggle(ButtonToggleController instance)
    {
      foreach (var toggle in toggles)
      {
        if (toggle != instance)
        {
          toggle.isToggled = false;
        }
        else
        {
          toggle.isToggled = true;
          selected = toggle;
        }
      }

      Utils.Fire(OnChange);
    }
  }
}
