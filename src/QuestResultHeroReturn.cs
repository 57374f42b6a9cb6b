/*
 * Walks the questers one index per state instance, flagging each quester's own machine to play its
 * return, and creates a fresh state for the next index. Without skipAllAnims, a 0.5-second
 * TimerUtils.CallbackInState sits between heroes. With three questers, indexes 0, 1 and 2 are
 * flagged, and index 3 moves on to QuestResultHeroXp.
 */
namespace Bellanor
{
  public class QuestResultHeroReturn : QuestResultState
  {
    private int _heroIndex;

    public QuestResultHeroReturn(int heroIndex)
    {
      _heroIndex = heroIndex;
    }

    protected override void TransitionIn(State previous)
    {
      base.TransitionIn(previous);
    }

    protected override Result Update()
    {
      if (_heroIndex < Machine.questersList.Count)
      {
        Machine.questersList[_heroIndex].machine.transitionToReturn = true;
        if(Machine.Context.skipAllAnims)
        {
          return Result.TransitionTo(new QuestResultHeroReturn(_heroIndex+1));
        }
        return Result.TransitionTo(new TimerUtils.CallbackInState(0.5f, new QuestResultHeroReturn(_heroIndex + 1)));
      }
      return Result.TransitionTo<QuestResultHeroXp>();
    }
  }
}
