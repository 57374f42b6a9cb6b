/*
 * Final slide: shows every quester's status panel while slideBottom2 plays, then unlocks the
 * screen for input once it stops.
 */
using UnityEngine;

namespace Bellanor
{
  public class QuestResultSlideBottom2 : QuestResultState
  {
    protected override void TransitionIn(State previous)
    {
      base.TransitionIn(previous);
      Machine.anim[Machine.Context.slideBottom2.name].speed = Machine.animationSpeed;
      Machine.anim.Play(Machine.Context.slideBottom2.name, PlayMode.StopAll);

      foreach (var questerResultControl in Machine.Context.questersList)
      {
        questerResultControl.statusPanel.gameObject.SetActive(true);
      }
    }

    protected override Result Update()
    {
      if (Machine.anim.isPlaying)
      {
        return Result.Continue;
      }

      // After the slide, questers may open their detail view and the click catcher goes away. Exit
      // becomes usable, and Repair appears only when the quest has broken items.
      foreach (var questerResultControl in Machine.Context.questersList)
      {
        questerResultControl.canOpenDetailControl = true;
      }

      Machine.Context.clickCatcher.gameObject.SetActive(false);
      Machine.Context.exitButton.interactable = true;
      Machine.Context.repairButton.gameObject.SetActive(Machine.Context.quest.hasBrokenItems);
      return Result.TransitionTo<QuestResultIdle>();
    }
  }
}
