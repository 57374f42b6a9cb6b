/*
 * Plays the slideBottom clip at the machine's animation speed and waits for it to stop, then
 * starts hero returns at index 0.
 */
using UnityEngine;

namespace Bellanor
{
  public class QuestResultSlideBottom : QuestResultState
  {
    protected override void TransitionIn(State previous)
    {
      base.TransitionIn(previous);
      // Speed is set before Play; StopAll halts any other clip on this Animation.
      Machine.anim[Machine.Context.slideBottom.name].speed = Machine.animationSpeed;
      Machine.anim.Play(Machine.Context.slideBottom.name, PlayMode.StopAll);
    }

    protected override Result Update()
    {
      if (Machine.anim.isPlaying)
      {
        return Result.Continue;
      }
      return Result.TransitionTo(new QuestResultHeroReturn(0));
    }
  }
}
