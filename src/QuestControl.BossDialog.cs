/*
 * Drives the boss speech bubble through states of a Machine owned by QuestControl. BossShowDialog
 * plays the in clip, holds it for about 2.5 seconds, then moves to the idle state, and its exit
 * plays the out clip. BossRemoveDialog jumps the out clip to its end so the bubble is hidden at
 * once.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
    public partial class QuestControl
    {
        class BossDialogIdle : State
        {
        }

        class BossShowDialog : State
        {
            /// <summary>
            /// Starts at zero for each instance, and QuestControl creates a new BossShowDialog for
            /// each showing, so every showing waits the full time.
            /// </summary>
            float _timer;
            float _timeToWait= 2.5f;

            QuestControl _qc;

            public BossShowDialog(QuestControl qc)
            {
                _qc = qc;
            }

            protected override void TransitionIn(State previous)
            {
                base.TransitionIn(previous);
                _qc.bossDialogAnimation.Play(_qc.bossDialogAnimIn.name, PlayMode.StopAll);
            }

            protected override Result Update()
            {
                // Checked before deltaTime is added, so the switch happens on the first update
                // after 2.5 seconds have passed.
                if(_timer > _timeToWait)
                    return Result.TransitionTo<BossDialogIdle>();

                _timer += Time.deltaTime;

                return Result.Continue;
            }

            protected override void TransitionOut(State next)
            {
                base.TransitionOut(next);
                _qc.bossDialogAnimation.Play(_qc.bossDialogAnimOut.name, PlayMode.StopAll);
            }
        }

        class BossRemoveDialog : State
        {
            QuestControl _qc;

            public BossRemoveDialog(QuestControl qc)
            {
                _qc = qc;
            }

            protected override void TransitionIn(State previous)
            {
                base.TransitionIn(previous);
                // With normalizedTime set to 1, the out clip starts on its last frame, so the
                // bubble disappears without animating.
                _qc.bossDialogAnimation[_qc.bossDialogAnimOut.name].normalizedTime = 1.0f;
                _qc.bossDialogAnimation.Play(_qc.bossDialogAnimOut.name, PlayMode.StopAll);
            }

            protected override Result Update()
            {
                return Result.TransitionTo<BossDialogIdle>();
            }
        }
    }
}
