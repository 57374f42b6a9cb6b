/*
 * A tab-style panel button. Its selected setter switches the font size between 24 and 18, swaps
 * the background material and plays the select or deselect clip. Clicking can only select;
 * deselecting is left to outside code calling Deselect. preSelected makes the button start
 * selected without a visible animation.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
  public class PanelButtonControl : Control
  {
    public TextMeshProUGUI buttonText;
    public Image backgroundImage;
    public Material uiSelectedMaterial;
    public Material uiDeselectedMaterial;

    public Animation anim;
    public AnimationClip selectAnim;
    public AnimationClip deselectAnim;

    public Button panelButton;

    public bool preSelected;
    private bool _selected;

    public bool selected
    {
      get { return _selected; }
      set
      {
        // Visuals are applied on every assignment, even when the value is unchanged; Select and
        // Deselect check the state first so clips are not replayed.
        _selected = value;

        if (_selected)
        {
          buttonText.fontSize = 24;
          backgroundImage.material = uiSelectedMaterial;
          anim.Play(selectAnim.name);
        }
        else
        {
          buttonText.fontSize = 18;
          backgroundImage.material = uiDeselectedMaterial;
          anim.Play(deselectAnim.name);
        }
      }
    }

    protected override void Start()
    {
      base.Start();

      panelButton.onClick.AddListener(Select);

      // On start, set the state without the animation
      if (preSelected)
      {
        // Cleared so the instant selection is applied only once.
        preSelected = false;
        // Jumps the select clip to its end and freezes it so the selected pose appears at once;
        // speed returns to 1 afterwards. These lines use the Animation component on this
        // GameObject, not the anim field.
        GetComponent<Animation>()[selectAnim.name].time = selectAnim.length;
        GetComponent<Animation>()[selectAnim.name].speed = 0f;
        selected = true;
        GetComponent<Animation>()[selectAnim.name].speed = 1f;
      }
    }

    protected override void OnDestroy()
    {
      base.OnDestroy();

      panelButton.onClick.RemoveListener(Select);
    }

    private void Select()
    {
      if (!selected)
      {
        selected = true;
      }
    }

    public void Deselect()
    {
      if (selected)
      {
        selected = false;
      }
    }
  }
}
