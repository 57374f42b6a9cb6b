/*
 * Flags every quester's machine to start its XP display together, then moves on to
 * QuestResultSlideTop at the next update.
 */
namespace Bellanor
{
  public class QuestResultHeroXp : QuestResultState
  {

    protected override void TransitionIn(State previous)
    {
      base.TransitionIn(previous);
      foreach (var questerResultControl in Machine.questersList)
      {
        questerResultControl.machine.transitionToXp = true;
      }
    }

    protected override Result Update()
    {
      return Result.TransitionTo<QuestResultSlideTop>();
    }
  }
}
