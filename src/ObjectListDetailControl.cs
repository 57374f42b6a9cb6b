using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
  /// <summary>
  /// Holds a list view, three layout panels and a close button for other code to fill and wire.
  /// </summary>
  public class ObjectListDetailControl : Control
  {
    public ListView listView;

    public RectTransform leftTopPanel;
    public RectTransform rigthTopPanel;
    public RectTransform rigthBottomPanel;

    public Button closeButton;
  }
}
