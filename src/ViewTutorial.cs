using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bellanor
{
    public class ViewTutorial : View
    {
        const float TUTORIAL_TIMER_IDLE = 5f;

        public TutorialChecker currentTutorial { get; set; }

        List<TutorialChecker> _todoSequenceTutorials = new List<TutorialChecker>();
        List<TutorialChecker> _todoTriggerTutorials = new List<TutorialChecker>();
        bool _scaledOutBubble = false;
        float _noTutorialTimer = TUTORIAL_TIMER_IDLE;
        bool _firstTutorial = true;

        public event System.EventHandler noTutorialEvent;
        public event System.EventHandler ScaleOutTutorialBubbleEvent;
        public event System.EventHandler PopTutorialBubbleEvent;

        protected override void OnViewInit()
        {
            base.OnViewInit();

            // The tutorial table is copied into an array so it can be sorted by order without
            // touching the dictionary.
            var supportTut = new TutorialData[Game.instance.data.tutorials.Count];
            Game.instance.data.tutorials.Values.CopyTo(supportTut, 0);

            // Sorting ascending puts order 0 and below first, but only entries with order above 0
            // join the sequence list, so that list ends up in play order.
            Array.Sort(supportTut, delegate (TutorialData a, TutorialData b)
            {
                return a.order.CompareTo(b.order);
            });

            foreach (TutorialData data in supportTut)
            {
                // A tutorial is kept only while the user's level is at or below its level and its
                // flag is not yet set.
                if (Game.instance.user.Level <= data.level && !Game.instance.user.Tutorials.HasFlag(data.index))
                {
                    // The class is looked up by uid inside this namespace; a uid with no matching
                    // type is skipped.
                    var type = Type.GetType("Bellanor." + data.uid);
                    if (type == null)
                    {
                        continue;
                    }

                    var tutorial = Activator.CreateInstance(type) as TutorialChecker;
                    tutorial.name = data.uid;
                    tutorial.data = data;

                    // Positive order means a sequenced tutorial; zero or negative means it waits
                    // for its own trigger.
                    if (data.order > 0)
                    {
                        _todoSequenceTutorials.Add(tutorial);
                    }
                    else
                    {
                        _todoTriggerTutorials.Add(tutorial);
                    }
                }
            }
        }

        // Update is called once per frame
        void Update()
        {
            // Trigger tutorials are polled when none is running, or when a sequenced one is
            // current but not playing, so a trigger can take over a paused sequence.
            if (currentTutorial == null || (currentTutorial.data != null && currentTutorial.data.order > 0 && !currentTutorial.SequencePlaying()))
            {
                for (int i = 0; i < _todoTriggerTutorials.Count; i++)
                {
                    TutorialChecker tut = _todoTriggerTutorials[i];
                    // The current tutorial is skipped so a paused one is not restarted as its own
                    // trigger.
                    if (currentTutorial != tut && tut.StartTutorial(_firstTutorial))
                    {
                        currentTutorial = tut;
                        _firstTutorial = false;

                        Utils.Fire(PopTutorialBubbleEvent, this);
                        break;
                    }
                }
            }

            ViewShop shopLayout = Game.instance.views.GetLayoutView<ViewShop>();
            if (shopLayout != null && !Game.instance.views.IsInTransition())
            {
                // The objectives panel goes away when nothing is left to do or the current
                // tutorial asks to hide it; otherwise the guide character is shown.
                if ((_todoSequenceTutorials.Count == 0 && currentTutorial == null) || (currentTutorial != null && currentTutorial.data != null && currentTutorial.data.hideObjectivesPanel))
                {
                    Utils.Fire(noTutorialEvent, this);
                }
                else
                {
                    shopLayout.SpawnTutorialGirl(false);
                }
            }

            // With no work left, the bubble scales out once after 5 idle seconds; the timer resets
            // if a tutorial appears again.
            if (currentTutorial == null && _todoSequenceTutorials.Count == 0)
            {
                if (!_scaledOutBubble)
                {
                    _noTutorialTimer -= Time.deltaTime;
                    if (_noTutorialTimer <= 0f)
                    {
                        Utils.Fire(ScaleOutTutorialBubbleEvent, this);
                        _scaledOutBubble = true;
                    }
                }

                return;
            }
            else
            {
                if (_scaledOutBubble)
                {
                    _scaledOutBubble = false;
                    _noTutorialTimer = TUTORIAL_TIMER_IDLE;
                }
            }

            if (currentTutorial == null)
            {
                TutorialChecker nextTutorialChecker = null;
                if (_todoSequenceTutorials.Count >= 1)
                {
                    // Sequence tutorials always start from the head of the list, one at a time.
                    nextTutorialChecker = _todoSequenceTutorials[0];
                }

                if (nextTutorialChecker != null && nextTutorialChecker.StartTutorial(_firstTutorial))
                {
                    currentTutorial = nextTutorialChecker;

                    Utils.Fire(PopTutorialBubbleEvent, this);
                    _firstTutorial = false;
                }
            }
            else
            {
                bool tutorialFinished = currentTutorial.TutorialFinished();
                if (tutorialFinished)
                {
                    // A finished tutorial leaves the list it was drawn from, decided by the same
                    // order test used at init.
                    if (currentTutorial.data != null && currentTutorial.data.order > 0)
                    {
                        _todoSequenceTutorials.Remove(currentTutorial);
                    }
                    else
                    {
                        _todoTriggerTutorials.Remove(currentTutorial);
                    }

                    currentTutorial = null;
                }
            }
        }

        protected override void OnViewShutdown()
        {
            if (currentTutorial != null)
            {
                currentTutorial.Destroy();
                currentTutorial = null;
            }

            _todoSequenceTutorials.Clear();
            _todoTriggerTutorials.Clear();
        }

        public void SkipAllTutorials()
        {
            // Setting every flag before shutdown means a fresh init loads no tutorials.
            Game.instance.user.Tutorials.SetAllFlags();
            OnViewShutdown();
        }

        public void InsertTutorial(TutorialChecker newTut)
        {
            // Inserting at the front gives this tutorial first chance in the next trigger poll.
            _todoTriggerTutorials.Insert(0, newTut);
        }

        public void AddTutorialTrigger(TutorialChecker tutorial)
        {
            // A trigger is added only if none with the same index is queued, so repeated calls do
            // not stack duplicates.
            if (_todoTriggerTutorials.Count((x) => { return x.data.index == tutorial.data.index; }) == 0)
            {
                _todoTriggerTutorials.Add(tutorial);
            }
        }
    }
}
