/*
 * Runs a tutorial: an optional intro tutorial, intro and help bubble sequences, goals for the
 * objectives panel, and completion. Play either spawns the intro tutorial and waits in Update
 * until it finishes, or builds the players at once and registers with the panel. Update first
 * starts the intro sequence when the UI allows it, then advances the current sequence one bubble
 * at a time. Finish records the flag on server and client, queues an outro, and destroys the
 * object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using System.Collections;

namespace Bellanor
{
    /// <summary>
    /// eventName is either the GameObject name that ObjectivesPanel looks for, or, for a
    /// single-goal objective, the value passed to that objective.
    /// </summary>
    [Serializable]
    public class TutorialGoal
    {
        public eTutorialEventType eTutorialEventType;
        public string eventName = string.Empty;
    }

    public class Tutorial : MonoBehaviour
    {
        [HideInInspector]
        public List<TutorialGoal> goals = new List<TutorialGoal>();
        [HideInInspector]
        public List<TutorialEvent> sequence = new List<TutorialEvent>();

        /// <summary>
        /// special enum like free gems, new item hot !!!
        /// </summary>
        [HideInInspector]
        public List<TutorialEvent> intro = new List<TutorialEvent>();

        /// <summary>
        /// optional intro, ex: cloud animation
        /// </summary>
        public Tutorial tutorialIntroPrefab;

        /// <summary>
        /// Live instance of the intro prefab; while it exists, Update only waits on it.
        /// </summary>
        private Tutorial _tutorialIntro;

        public Tutorial tutorialOutroPrefab;

        public bool setServerFlag = true;
        public bool setClientFlag = true;
        public float timeToStart = 2.0f;

        private bool _finished = false;
        private bool _introPlayed = false;

        /// <summary>
        /// block inputs until the current infos/sequence is played
        /// </summary>
        public bool forceBlockInput;

        public bool autoFinishIfNoGoal = false;

        public bool disableAutoComplete = false;

        /// <summary>
        /// Seconds to wait after the intro finishes before PlayInternal runs. The wait counts only
        /// while no view transition is running.
        /// </summary>
        public float afterIntroDelay = 0f;
        private float _afterIntroTimer = 0f;

        /// <summary>
        /// Also set during the after-intro wait, so ObjectivesPanel keeps the pointer hidden.
        /// </summary>
        public bool sequencePlaying = false;

        /// <summary>
        /// -1 means no bubble is active, and Update then returns early from the main sequence step.
        /// </summary>
        private int _currentEventIndex = -1;

        /// <summary>
        /// -1 means not started yet, and the intro sequence waits for a value. 0 is given to intro
        /// tutorials, so their Finish only marks them finished.
        /// </summary>
        private int _flagToSet = -1;

        private ServerCommand _command = new ServerCommand();

        private bool _ignoreObjective = false;


        /// <summary>
        /// highlight only works if window manager is in workshop view
        /// tutorial can start if tutorial view is hidden or currentview is workshop
        /// </summary>
        public string title;
        public string description;
        public string goal;
        public bool canStartOverFullScreen = false;
        private float _delayToStartSequence = 0.0f;
        /// <summary>
        /// Zoom speed put back after a sequence; sequences use 5 while they play.
        /// </summary>
        private float _isoCamSpeed = 25f;
        /// <summary>
        /// Points at either the intro or the help player list, whichever PlaySequenceInternal
        /// started last.
        /// </summary>
        private List<TutorialGenericInfoPlayer> _currentSequencePlayer;
        private List<TutorialGenericInfoPlayer> _tutorialIntroPlayers = new List<TutorialGenericInfoPlayer>();
        private List<TutorialGenericInfoPlayer> _tutorialHelpPlayers = new List<TutorialGenericInfoPlayer>();

        public bool IsFinished
        {
            get
            {
                return _finished;
            }
        }

        public bool IgnoreObjective
        {
            get
            {
                return _ignoreObjective;
            }
        }

        public void Play(int flagToSet, bool ignoreObjective)
        {
            // save the index to set at the end
            _flagToSet = flagToSet;
            _ignoreObjective = ignoreObjective;

            // instanciate the intro tutorial
            if (tutorialIntroPrefab != null)
            {
                // The intro copy runs with flag 0, so its Finish neither records a flag nor
                // destroys it; Update destroys it instead.
                _tutorialIntro = Instantiate(tutorialIntroPrefab.gameObject).GetComponent<Tutorial>();
                _tutorialIntro.Play(0, ignoreObjective);
            }
            else
            {
                PlayInternal();
            }
        }

        /// <summary>
        /// Help players are built from sequence and intro players from intro, then this tutorial
        /// registers with the navigation view's objectives panel.
        /// </summary>
        private void PlayInternal()
        {
            BuildTutorialPlayers(sequence, _tutorialHelpPlayers);
            BuildTutorialPlayers(intro, _tutorialIntroPlayers);


            ViewNavigation navigationView = Game.instance.views.GetLayoutView<ViewNavigation>();
            navigationView.GetObjectivesPanel().SetTutorial(this);
        }

        public void SetFlag(int flagToSet)
        {
            _flagToSet = flagToSet;
        }

        /// <summary>
        /// Groups events into bubbles. A type change closes the current bubble including the
        /// changed event, and the next bubble takes the type of the event after it. For types [L,
        /// L, R, L] the result is [L, L, R] and [L]. At i=2, R is appended and a new L bubble
        /// opens; at i=3 the L matches and joins it.
        /// </summary>
        private List<TutorialInfoData> BuildInfosData(List<TutorialEvent> events)
        {
            List<TutorialInfoData> result = new List<TutorialInfoData>();
            if (events.Count == 0)
            {
                return result;
            }

            // the first info in the sequence list is always displayed
            TutorialInfoData currentInfo = new TutorialInfoData();
            result.Add(currentInfo);
            TutorialEvent event0 = events[0];
            event0.ParseParams();
            currentInfo.infoType = event0.tutorialType;
            currentInfo.events.Add(event0);

            for (int i = 1; i < events.Count; i++)
            {
                TutorialEvent currentEvent = events[i];
                currentEvent.ParseParams();
                // assign highlight to type so you know if it's left or right
                if (currentEvent.tutorialType == eTutorialInfoType.Highlight)
                {
                    // for uti para tuto we don't show the first dialog at the start so
                    // we need to assign the highlight which is after the first dialog on
                    for (int j = i - 1; j >= 0; j--)
                    {
                        // Walks back from a Highlight event, tagging earlier events, and stops at
                        // the previous Highlight.
                        if (events[j].tutorialType == eTutorialInfoType.Highlight)
                        {
                            break;
                        }
                        events[j].highLight = currentEvent.eventName;
                    }
                }
                else if (currentEvent.tutorialType != event0.tutorialType)
                {
                    // we need to start a new info, opposit from last event side for example
                    currentInfo.events.Add(currentEvent);

                    // If the changed event is the last one, no new bubble is opened.
                    if (i < events.Count - 1)
                    {
                        currentInfo = new TutorialInfoData();
                        currentInfo.infoType = events[i + 1].tutorialType;
                        result.Add(currentInfo);
                        event0 = events[i + 1];
                        continue;
                    }
                }
                else
                {
                    currentInfo.events.Add(currentEvent);
                }

                if (currentEvent.tutorialType != eTutorialInfoType.Highlight)
                {
                    event0 = events[i];
                }
            }

            return result;
        }

        /// <summary>
        /// The list is cleared first, so a second build replaces the players rather than adding to
        /// them.
        /// </summary>
        private void BuildTutorialPlayers(List<TutorialEvent> events, List<TutorialGenericInfoPlayer> tutorialPlayers)
        {
            tutorialPlayers.Clear();
            List<TutorialInfoData> allInfos = BuildInfosData(events);
            foreach (TutorialInfoData data in allInfos)
            {
                TutorialGenericInfoPlayer player = new TutorialGenericInfoPlayer();
                player.data = data;
                tutorialPlayers.Add(player);
            }
        }

        public void PlayHelpSequence()
        {
            PlaySequenceInternal(_tutorialHelpPlayers);
        }

        /// <summary>
        /// An empty list does nothing. Otherwise the index is reset and the coroutine starts the
        /// first bubble after the delay.
        /// </summary>
        private void PlaySequenceInternal(List<TutorialGenericInfoPlayer> sequence, float delay = 0.0f)
        {
            // if no sequence do nothing
            if (sequence.Count == 0)
            {
                return;
            }

            _currentSequencePlayer = sequence;
            _delayToStartSequence = delay;
            _currentEventIndex = -1;
            sequencePlaying = true;
            StartCoroutine(PlaySequenceWithDelay());
        }

        private IEnumerator PlaySequenceWithDelay()
        {
            // _currentEventIndex stays -1 during the delay, so Update does nothing until the first
            // bubble exists.
            yield return new WaitForSeconds(_delayToStartSequence);

            // A single-player sequence marks its only bubble as both first and last.
            _currentSequencePlayer[0].Init(true, _currentSequencePlayer.Count == 1, forceBlockInput, disableAutoComplete);
            _currentEventIndex = 0;

            // doing camera stuffs
            if (IsoCamera.currentIsoCam != null)
            {
                // Camera is locked with a slow zoom of 5 until RestoreCamera or OnDestroy resets
                // it.
                IsoCamera.currentIsoCam.ForceCameraLock = true;
                IsoCamera.currentIsoCam.zoomSpeed = 5f;
            }
        }

        public bool IsPlaying()
        {
            return sequencePlaying;
        }

        public void Update()
        {
            if (_tutorialIntro != null)
            {
                // intro
                bool introFinished = _tutorialIntro.IsFinished;
                // Waits for the intro tutorial to finish and for any view transition to end.
                if (introFinished && !Game.instance.views.IsInTransition())
                {
                    sequencePlaying = true;
                    // The check comes before the timer increment, so with a delay of 0
                    // PlayInternal runs on the first eligible frame. With 1.5 it runs once the
                    // summed frame times reach 1.5.
                    if (_afterIntroTimer >= afterIntroDelay)
                    {
                        // destroy intro
                        _tutorialIntro.Finish();
                        Game.instance.DestroyObject(_tutorialIntro.gameObject);
                        _tutorialIntro = null;

                        PlayInternal();
                    }

                    _afterIntroTimer += Time.deltaTime;
                }
            }
            else
            {
                // The intro sequence is tried once the flag is known, and only when no UI layer is
                // open or canStartOverFullScreen is set, and no sequential events are running.
                // _introPlayed is set even when the intro list is empty.
                if (!_introPlayed && _flagToSet != -1)
                {
                    //WindowManager.instance.currentLayer == WindowStacksManager.UILayer.None triggers earlier intro when a popup pops on launch post-lvl-up for example
                    WindowStacksManager.UILayer currentLayer = WindowManager.instance.currentLayer;
                    bool canStartOverObject = canStartOverFullScreen || currentLayer == WindowStacksManager.UILayer.None;
                    bool canPlay = canStartOverObject && !Game.instance.inSequentialEvents;
                    if (canPlay)
                    {
                        PlaySequenceInternal(_tutorialIntroPlayers);
                        _introPlayed = true;
                    }
                }
                else
                {
                    // main sequence
                    if (_currentEventIndex == -1)
                    {
                        return;
                    }
                    // When the current bubble finishes, the next one is initialised, marked last
                    // if it is the final index. After the last bubble the index returns to -1, the
                    // camera and background opacity are restored, and a tutorial without goals
                    // finishes if autoFinishIfNoGoal is set.
                    TutorialGenericInfoPlayer currentEvent = _currentSequencePlayer[_currentEventIndex];
                    bool currentEventFinished = currentEvent.Update();
                    if (currentEventFinished)
                    {
                        _currentEventIndex++;
                        if (_currentEventIndex == _currentSequencePlayer.Count)
                        {
                            _currentEventIndex = -1;
                            sequencePlaying = false;
                            RestoreCamera();

                            // restore background opacity ration
                            WindowManager.instance.inputBlocker.ResetBackgroundOpacity();

                            if (goals.Count == 0 && autoFinishIfNoGoal)
                            {
                                Finish();
                            }
                        }
                        else
                        {
                            _currentSequencePlayer[_currentEventIndex].Init(false, _currentEventIndex == _currentSequencePlayer.Count - 1, forceBlockInput, disableAutoComplete);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Also clears sequencePlaying, so ObjectivesPanel stops hiding the pointer because of a
        /// running sequence.
        /// </summary>
        public void RestoreCamera()
        {
            sequencePlaying = false;
            if (IsoCamera.currentIsoCam != null)
            {
                IsoCamera.currentIsoCam.ForceCameraLock = false;
                IsoCamera.currentIsoCam.zoomSpeed = _isoCamSpeed;
            }
        }

        /// <summary>
        /// Shuts down players of both lists, which animates out any bubble they created, and then
        /// empties the lists.
        /// </summary>
        void OnDestroy()
        {

            // just in case the camera was left locked
            if (IsoCamera.currentIsoCam != null)
            {
                IsoCamera.currentIsoCam.ForceCameraLock = false;
                IsoCamera.currentIsoCam.zoomSpeed = _isoCamSpeed;
            }

            foreach (TutorialGenericInfoPlayer player in _tutorialHelpPlayers)
            {
                player.ShutDown();
            }
            foreach (TutorialGenericInfoPlayer player in _tutorialIntroPlayers)
            {
                player.ShutDown();
            }
            _tutorialHelpPlayers.Clear();
            _tutorialIntroPlayers.Clear();
        }

        /// <summary>
        /// Reports completion under the tutorial name to analytics and attribution tracking. It
        /// then sends a SetTutorial command with the flag index to the server and/or sets the local
        /// user flag, as the two booleans select.
        /// </summary>
        public static void SetTutorialDone(int index, string name, bool setServerFlag, bool setClientFlag)
        {
            // for unity analytics 2.0
            Analytics.LogEvent(string.Format("Tutorials:{0}:Done", name));

            // for appsflyer
            AppsFlyerWrapper.TrackTutorialComplete(name);

            if (setServerFlag)
            {
                Game.instance.ServerSend(
                    "command", "SetTutorial",
                    "flag", index,
                    "value", true);
            }
            if (setClientFlag)
            {
                Game.instance.user.Tutorials.SetFlag(index, true);
            }
        }

        /// <summary>
        /// With flag 0 only _finished is set. Any other flag records completion, queues the outro,
        /// and only then destroys this object.
        /// </summary>
        public void Finish()
        {
            _finished = true;
            if (_flagToSet != 0)
            {
                SetTutorialDone(_flagToSet, gameObject.name, setServerFlag, setClientFlag);

                // instanciate the outro tutorial and but it before destroying the current object!
                InstanciateOutroTutorial();

                Game.instance.DestroyObject(gameObject);
            }
        }

        public void InstanciateOutroTutorial()
        {
            if (tutorialOutroPrefab != null)
            {
                // The outro is not the prefab itself but a TimeDelayTutorial checker named after
                // it. It is queued in the tutorial layout view with forceWorkshop turned off.
                ViewTutorial layoutView = Game.instance.views.GetLayoutView<ViewTutorial>();
                // The outro is created by type name in the Bellanor namespace; when no such type
                // exists it falls back to a plain TimeDelayTutorial.
                Type t = Type.GetType("Bellanor." + tutorialOutroPrefab.name);
                TimeDelayTutorial tuto;
                if (t == null)
                {
                    tuto = new TimeDelayTutorial();
                }
                else
                {
                    tuto = Activator.CreateInstance(t) as TimeDelayTutorial;
                }

                tuto.SetName(tutorialOutroPrefab.name);
                tuto.forceWorkshop = false;
                tuto.name = tutorialOutroPrefab.name;
                layoutView.InsertTutorial(tuto);
            }
        }
    }
}
