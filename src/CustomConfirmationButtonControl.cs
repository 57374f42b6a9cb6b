/*
 * Wraps one ButtonController, which confirmation dialogs clone as their button prefab.
 */
namespace Bellanor
{
  public class CustomConfirmationButtonControl : Control
  {
    public ButtonController button;
  }
}
