/*
 * A half-size card list view that only holds references to its panels, context text and buttons.
 * On Start it calls GameModule.UnselectCurrent(true) after the base Start.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
  public class CardsListHalfControl : Control
  {
    public RectTransform cardsPanel;
    public RectTransform contextPanel;

    public TMPro.TextMeshProUGUI contextText;
    public Button backgroundExitButton;
    public Button exitButton;

    public ButtonController contextButton;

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
