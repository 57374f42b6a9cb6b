/*
 * Exposes the results control's quest, Animation and quester list to the states, reading them at
 * each access so they reflect the control's current values. The constructor requests
 * QuestResultInit at once.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Bellanor
{
  public class QuestResultMachine : Machine
  {
    private QuestResultControl _questResultControl;

    /// <summary>
    /// Shared by all instances and used as each slide clip's playback speed, so 0.33 plays a clip
    /// at a third of its rate. QuestResultGold divides 0.2 by it, giving about 0.61.
    /// </summary>
    public static float ANIMATION_SPEED = 0.33f;
    public float animationSpeed
    {
      get { return ANIMATION_SPEED; }
    }

    public QuestResultMachine(string name, QuestResultControl questResultControl) : base(name)
    {
      _questResultControl = questResultControl;
      TransitionTo<QuestResultInit>();
    }

    public Quest quest { get { return _questResultControl.quest; } }
    public Animation anim { get { return _questResultControl.anim; } }
    public List<QuesterResultControl> questersList { get { return _questResultControl.questersList; } }

    public QuestResultControl Context
    {
      get { return _questResultControl; }
    }
  }
}
