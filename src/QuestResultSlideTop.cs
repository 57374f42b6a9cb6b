/*
 * Plays the slideTop clip at the machine speed and moves to QuestResultGold once the Animation
 * reports nothing playing.
 */
using UnityEngine;

namespace Bellanor
{
  public class QuestResultSlideTop : QuestResultState
  {

    protected override void TransitionIn(State previous)
    {
      base.TransitionIn(previous);
      Machine.anim[Machine.Context.slideTop.name].speed = Machine.animationSpeed;
      Machine.anim.Play(Machine.Context.slideTop.name, PlayMode.StopAll);
    }

    protected override Result Update()
    {
      if (Machine.anim.isPlaying)
      {
        return Result.Continue;
      }
      return Result.TransitionTo<QuestResultGold>();
    }
  }
}
