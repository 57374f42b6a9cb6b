/*
 * Runs the story-quest gold tween and waits for it to end before moving to
 * QuestResultWaitForQuestersXp.
 */
namespace Bellanor
{
  public class QuestResultGold : QuestResultState
  {
    protected override void TransitionIn(State previous)
    {
      base.TransitionIn(previous);
      Machine.Context.TweenGold(0.2f / Machine.animationSpeed);
    }

    protected override Result Update()
    {
      // Adventure quests have no tweener, so they pass straight through.
      if (Machine.Context.goldTweener != null && Machine.Context.goldTweener.IsTweening)
      {
        return Result.Continue;
      }
      return Result.TransitionTo<QuestResultWaitForQuestersXp>();
    }
  }
}
