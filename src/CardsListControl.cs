/*
 * A card list view that exposes panels, a context image and text, and exit buttons for other code
 * to wire. Its own behaviour is calling GameModule.UnselectCurrent(true) on Start. AnimMode lists
 * Bottom and LeftBottom placements.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
  public class CardsListControl : Control
  {
    public enum AnimMode
    {
      Bottom,
      LeftBottom
    }

    public RectTransform cardsPanel;
    public RectTransform contextPanel;
    public ImageLoader contextImage;
    public Transform hdRoot;

    public RectTransform contextTextContainer;
    public TMPro.TextMeshProUGUI contextText;
    public Button contextTextButton;
    public ButtonController backgroundExitButton;
    public ButtonController exitButton;

    protected override void Start()
    {
      base.Start();

      // Runs after the base Start, on the first frame the list is active.
      GameModule.UnselectCurrent(true);
    }

    protected override void OnDestroy()
    {
      base.OnDestroy();
    }
  }
}
