/*
 * A short card list view that exposes panels, exit buttons, an animator, context text and a
 * next-bubble arrow for other code to drive. On Start it calls GameModule.UnselectCurrent(true).
 */
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
  public class CardsListShortControl : Control
  {
    public RectTransform cardsPanel;
    public ButtonController backgroundExitButton;
    public ButtonController exitButton;
    public Animator animator;

    public RectTransform contextTextContainer;
    public TMPro.TextMeshProUGUI contextText;
    public Button contextTextButton;

    public RectTransform hdRoot;

    public Image nextBubbleArrow;


    protected override void Start()
    {
      base.Start();

      GameModule.UnselectCurrent(true);
    }

    protected override void OnDestroy()
    {
      base.OnDestroy();
    }
  }
}
