/*
 * Resting state at the end of the sequence; it stays here until OnRepair forces QuestResultRepair.
 */
namespace Bellanor
{
  public class QuestResultIdle : QuestResultState
  {
    protected override void TransitionIn(State previous)
    {
      base.TransitionIn(previous);
    }

    protected override Result Update()
    {
      return Result.Continue;
    }
  }
}
