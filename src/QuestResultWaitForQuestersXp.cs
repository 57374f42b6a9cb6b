/*
 * Polls every quester each update and keeps waiting while any reports hasFinishedXpGain false.
 * When all have finished, or the list is empty, it moves to QuestResultReward.
 */
namespace Bellanor
{
  public class QuestResultWaitForQuestersXp : QuestResultState
  {
    public bool waitForQuestersXp = false;

    protected override void TransitionIn(State previous)
    {
      base.TransitionIn(previous);
    }

    protected override Result Update()
    {
      // Reset on each update so an earlier pass's result cannot hold the wait.
      waitForQuestersXp = false;
      foreach (var questerResultControl in Machine.Context.questersList)
      {
        if(questerResultControl.hasFinishedXpGain == false)
        {
          waitForQuestersXp = true;
        }
      }
      
      if(waitForQuestersXp)
      {
        return Result.Continue;
      }
      return Result.TransitionTo<QuestResultReward>();
    }
  }
}
