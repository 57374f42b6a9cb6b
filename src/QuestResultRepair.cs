/*
 * Opens a repair view for the current quest, waits until it is no longer visible, then returns to
 * QuestResultIdle.
 */
namespace Bellanor
{
  public class QuestResultRepair : QuestResultState
  {
    private ViewRepair _view;

    protected override void TransitionIn(State previous)
    {
      base.TransitionIn(previous);
      this._view = Game.instance.views.ViewCreate<ViewRepair>();
      this._view.quest = Machine.Context.quest;
      this._view.ViewShow();
    }

    protected override Result Update()
    {
      if (this._view.visible)
      {
        return Result.Continue;
      }
      return Result.TransitionTo<QuestResultIdle>();
    }
  }
}
