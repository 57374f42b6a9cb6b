/*
 * Shows the current tutorial's objective text, points at and highlights the object the tutorial
 * waits on, and otherwise shows the user's daily goal with a countdown. Tutorial hands itself in
 * through SetTutorial. Each frame Update looks for the tutorial's goal objects, moves the shared
 * pointer and UIHighlight onto one of them, and subscribes to its click so that the click finishes
 * the tutorial. A tutorial with one goal of certain types is instead judged by an IObjective
 * polled every frame. Setting currentTuto to null tears down listeners, texts and pointer and
 * folds the panel. _show holds the open state, and ToggleShowInternal mirrors it on the toggle
 * button.
 */
using UnityEngine;
using TMPro;
using System;
using UnityEngine.UI;

namespace Bellanor
{
    public class ObjectivesPanel : MonoBehaviour
    {
        /// <summary>
        /// Users below this level get no daily goal timer: Start blanks the timer text and
        /// UpdateDailyGoalTimer returns early.
        /// </summary>
        const int DAILY_GOAL_MIN_LEVEL = 6;

        public Animation anim;

        /// <summary>
        /// ToggleShowInternal plays these clips by name, so each clip must be playable by that name
        /// at that point.
        /// </summary>
        public AnimationClip showMenu;
        public AnimationClip hideMenu;

        /// <summary>
        /// Its onToggled calls OnShowClick, and ToggleShowInternal writes isToggled back so the
        /// button always matches _show.
        /// </summary>
        public ButtonToggleController toggleButton;
        public Button helpButton;

        public TextMeshProUGUI descriptionText;
        public TextMeshProUGUI timerText;

        /// <summary>
        /// pointer stuff
        /// </summary>
        GameObject _pointer;
        /// <summary>
        /// _pointer and its animation are borrowed from the window manager's input blocker and
        /// shared with it; this panel only shows, hides and moves them.
        /// </summary>
        Animation _pointerAnimation;
        /// <summary>
        /// The popup stack's canvas camera; UpdatePointer turns screen positions into world
        /// positions with it, because the pointer lives in that space.
        /// </summary>
        Camera _popupCamera;
        /// <summary>
        /// Magnitude of the pointer's local scale in x and y; UpdatePointer negates x to mirror the
        /// pointer.
        /// </summary>
        float _pointerScale = 50.0f;

        /// <summary>
        /// Marks that the panel was already opened automatically for the current daily goal, so it
        /// opens by itself only once. It is cleared when the goal ends or a tutorial takes over, so
        /// a later goal can open it again.
        /// </summary>
        bool _dailyGoalShown = false;
        Tutorial _currentTuto;
        Tutorial currentTuto
        {
            get
            {
                return _currentTuto;
            }
            // Only a null assignment has side effects: it drops the specific objective and runs
            // ShutDownCurrentObjective. SetTutorial relies on this by assigning null before
            // storing a new tutorial.
            set
            {
                _currentTuto = value;
                if (_currentTuto == null)
                {
                    _currentSpecificObjective = null;
                    ShutDownCurrentObjective();
                }
            }
        }
        /// <summary>
        /// True while the panel is open; only ToggleShowInternal flips it.
        /// </summary>
        bool _show;

        /// <summary>
        /// Focus object from the last matching frame. Update compares against it so that listeners
        /// and the UIHighlight are switched only when the focus changes, not every frame.
        /// </summary>
        GameObject _currentFocusObj;
        UIHighlight _currentHightLight;
        /// <summary>
        /// At most one UI button and one InputBehaviour hold this panel's click handler at a time;
        /// UpdateListeners and ShutDownCurrentObjective keep these fields in step with the
        /// subscriptions.
        /// </summary>
        Button _targetUiButton;
        InputBehaviour _targetGameObject;

        /// <summary>
        /// When set, completion comes from its Update return value rather than from a click on a
        /// goal object.
        /// </summary>
        IObjective _currentSpecificObjective;

        /// <summary>
        /// Reads from WindowManager.instance, so the window manager and its input blocker must
        /// exist before this panel awakes.
        /// </summary>
        void Awake()
        {
            _pointer = WindowManager.instance.inputBlocker.pointer;
            _pointerAnimation = WindowManager.instance.inputBlocker.pointerAnimation;

            _popupCamera = WindowManager.instance.stacksManager.popupStack.baseCanvas.worldCamera;
        }

        /// <summary>
        /// Subscriptions made here are removed in OnDestroy.
        /// </summary>
        void Start()
        {
            toggleButton.onToggled += OnShowClick;
            helpButton.onClick.AddListener(OnInfoClick);

            if (Game.instance.user.Level < DAILY_GOAL_MIN_LEVEL)
            {
                timerText.text = string.Empty;
            }
        }
        void OnDestroy()
        {
            toggleButton.onToggled -= OnShowClick;
            helpButton.onClick.RemoveListener(OnInfoClick);
        }

        /// <summary>
        /// Order matters here: a finished tutorial is dropped first, then the goal objects are
        /// highlighted, then the specific objective is polled, then the pointer may be hidden
        /// again. The daily goal is handled only when no tutorial is left.
        /// </summary>
        void Update()
        {
            bool hightlightFound = false;
            if (currentTuto != null)
            {
                if (currentTuto.IsFinished)
                {
                    currentTuto = null;
                    return;
                }

                UpdateTexts();

                // Goals are scanned from last to first, and the first usable match wins. Only a
                // match at the last index gets a click listener. For example, with three goals
                // where goals[2] is not in the scene but goals[1] is, goals[1] is highlighted and
                // pointed at, but clicking it does not finish the tutorial.
                for (int i = currentTuto.goals.Count - 1; i >= 0; i--)
                {
                    string goalName = currentTuto.goals[i].eventName;
                    // A goal's eventName must equal the name of an active GameObject, because
                    // GameObject.Find only returns active objects.
                    GameObject go = GameObject.Find(goalName);
                    if (go != null && go.activeInHierarchy)
                    {
                        Button button = go.GetComponent<Button>();
                        // Objects without a Button always qualify. An object with a Button
                        // qualifies only when the button is interactable and its UI layer is the
                        // window manager's current layer.
                        if (button == null || (button.interactable && WindowManager.instance.GetUILayer(go.transform) == WindowManager.instance.currentLayer))
                        {
                            HighLight(go, true);
                            // The listener and UIHighlight are switched only on a focus change;
                            // the pointer is still repositioned every frame by HighLight.
                            if (_currentFocusObj != go)
                            {
                                if (i == currentTuto.goals.Count - 1)
                                {
                                    UpdateListeners(go);
                                }
                                if (_currentHightLight != null)
                                {
                                    _currentHightLight.enableHighlight = false;
                                }
                                _currentHightLight = go.GetComponent<UIHighlight>();
                                if (_currentHightLight != null)
                                {
                                    _currentHightLight.enableHighlight = true;
                                }
                            }
                            _currentFocusObj = go;
                            hightlightFound = true;
                            break;
                        }
                    }
                }
            }

            // With no usable goal this frame, the pointer is hidden and the highlight released.
            // _currentFocusObj keeps its old value.
            if (!hightlightFound)
            {
                _pointer.SetActive(false);
                if (_currentHightLight != null)
                {
                    _currentHightLight.enableHighlight = false;
                    _currentHightLight = null;
                }
            }

            // When the objective reports success, the tutorial is finished. Clearing currentTuto
            // then runs the teardown through the property setter.
            if (_currentSpecificObjective != null)
            {
                bool passed = _currentSpecificObjective.Update();
                if (passed)
                {
                    currentTuto.Finish();
                    currentTuto = null;
                    _currentSpecificObjective = null;
                }
            }

            // The pointer is hidden while the tutorial's info sequence plays or the input blocker
            // is shown, which overrides what HighLight did this frame.
            if (currentTuto != null)
            {
                if (currentTuto.IsPlaying() || WindowManager.instance.inputBlocker.IsVisible())
                {
                    _pointer.SetActive(false);
                }
            }


            // daily goal
            if (currentTuto == null && _currentSpecificObjective == null)
            {
                // The panel opens once for a daily goal with a non-empty uid. It closes when the
                // goal has no uid or there is no goal at all.
                if (Game.instance.user.dailyGoal != null)
                {
                    if (!String.IsNullOrEmpty(Game.instance.user.dailyGoal.uid))
                    {
                        if (!_dailyGoalShown && !_show)
                        {
                            _dailyGoalShown = true;
                            ToggleShowInternal();
                        }

                        UpdateDailyGoal();
                    }
                    else
                    {
                        if (_show)
                        {
                            _dailyGoalShown = false;
                            ToggleShowInternal();
                        }
                    }
                    // The timer is refreshed whenever a daily goal object exists, even if its uid
                    // is empty.
                    UpdateDailyGoalTimer();
                }
                else
                {
                    if (_show)
                    {
                        _dailyGoalShown = false;
                        ToggleShowInternal();
                    }
                }
            }
            else
            {
                // Reset while a tutorial or objective is active, so the daily goal opens the panel
                // again once the tutorial ends.
                _dailyGoalShown = false;
            }
        }

        /// <summary>
        /// Moves the click subscription onto obj. A Button gets OnButtonClick on onClick; only when
        /// obj has no Button does an InputBehaviour get OnObjectClick on OnMouseUp. The previous
        /// button is unsubscribed whenever the button changes. The previous InputBehaviour is
        /// unsubscribed only when another InputBehaviour replaces it.
        /// </summary>
        void UpdateListeners(GameObject obj)
        {
            Button button = obj.GetComponent<Button>();
            if (_targetUiButton != null)
            {
                if (button != _targetUiButton)
                {
                    _targetUiButton.onClick.RemoveListener(OnButtonClick);
                    _targetUiButton = button;
                    if (_targetUiButton != null)
                    {
                        _targetUiButton.onClick.AddListener(OnButtonClick);
                    }
                }
            }
            else if (button != null)
            {
                _targetUiButton = button;
                _targetUiButton.onClick.AddListener(OnButtonClick);
            }

            if (button == null)
            {
                InputBehaviour ib = obj.GetComponent<InputBehaviour>();
                if (ib != null && _targetGameObject != ib)
                {
                    if (_targetGameObject != null)
                    {
                        _targetGameObject.OnMouseUp -= OnObjectClick;
                    }
                    ib.OnMouseUp += OnObjectClick;
                    _targetGameObject = ib;
                }
            }
        }

        /// <summary>
        /// The handler removes itself first and then finishes the tutorial. Clearing currentTuto
        /// runs ShutDownCurrentObjective, which clears the targets and hides the pointer and text.
        /// </summary>
        void OnButtonClick()
        {
            _targetUiButton.onClick.RemoveListener(OnButtonClick);
            currentTuto.Finish();
            currentTuto = null;

            if (_currentHightLight != null)
            {
                _currentHightLight.enableHighlight = false;
            }
        }

        /// <summary>
        /// Same flow as OnButtonClick for scene objects driven by InputBehaviour.
        /// </summary>
        void OnObjectClick()
        {
            _targetGameObject.OnMouseUp -= OnObjectClick;
            currentTuto.Finish();
            currentTuto = null;
        }

        /// <summary>
        /// Undoes everything tied to the focused goal: the highlight, both click subscriptions, the
        /// texts, the pointer and the focus, and then closes the panel if it is open. It runs from
        /// the currentTuto setter on null.
        /// </summary>
        void ShutDownCurrentObjective()
        {
            if (_currentHightLight != null)
            {
                _currentHightLight.enableHighlight = false;
            }

            if (_targetUiButton != null)
            {
                _targetUiButton.onClick.RemoveListener(OnButtonClick);
                _targetUiButton = null;
            }
            if (_targetGameObject != null)
            {
                _targetGameObject.OnMouseUp -= OnObjectClick;
                _targetGameObject = null;
            }

            // clear objectives
            descriptionText.text = string.Empty;
            timerText.text = string.Empty;

            // hide pointer
            _pointer.SetActive(false);

            // reset current focus obj
            _currentFocusObj = null;

            if (_show)
            {
                ToggleShowInternal();
            }
        }

        /// <summary>
        /// Assigning null first, when replacing one tutorial with another, runs the teardown for
        /// the old tutorial before the new one is stored. For a null tutorial or one with
        /// IgnoreObjective, the panel just closes. The tutorial still stays in currentTuto, so
        /// Update keeps highlighting its goals.
        /// </summary>
        public void SetTutorial(Tutorial tuto)
        {
            if (currentTuto != null && tuto != null)
            {
                currentTuto = null;
            }
            currentTuto = tuto;
            _currentSpecificObjective = null;
            if (tuto == null || tuto.IgnoreObjective)
            {
                if (_show)
                {
                    ToggleShowInternal();
                }
                return;
            }

            gameObject.SetActive(true);
            // The panel opens only when the tutorial has a description to show.
            if (!_show && !String.IsNullOrEmpty(tuto.description))
            {
                ToggleShowInternal();
            }

            // specific objectives
            if (currentTuto.goals.Count == 1)
            {
                // Only a tutorial with exactly one goal of these three event types gets a polled
                // objective, built from the goal's eventName. Every other tutorial completes
                // through clicks on goal objects.
                if (currentTuto.goals[0].eTutorialEventType == eTutorialEventType.UnlockItemGoal)
                {
                    _currentSpecificObjective = new UnlockItemObjective(currentTuto.goals[0].eventName, currentTuto.description);
                }
                else if (currentTuto.goals[0].eTutorialEventType == eTutorialEventType.LevelUpWorkerGoal)
                {
                    _currentSpecificObjective = new LevelUpWorkerObjective(currentTuto.goals[0].eventName);
                }
                else if (currentTuto.goals[0].eTutorialEventType == eTutorialEventType.LevelUpPlayerGoal)
                {
                    _currentSpecificObjective = new LevelUpPlayerObjective(currentTuto.goals[0].eventName, currentTuto.description);
                }
            }

            // Runs after the objective is created, so the objective's own description takes
            // priority over the tutorial description.
            UpdateTexts();
        }

        /// <summary>
        /// Hides the pointer and replays the tutorial's help sequence; nothing happens when there
        /// is no tutorial.
        /// </summary>
        void OnInfoClick()
        {
            if (currentTuto != null)
            {
                _pointer.SetActive(false);
                currentTuto.PlayHelpSequence();
            }
        }

        /// <summary>
        /// Plays the hide clip when the panel is open and the show clip otherwise, stopping any
        /// other clip. It then flips _show and syncs the toggle button.
        /// </summary>
        void ToggleShowInternal()
        {
            animation.Play(_show ? hideMenu.name : showMenu.name, PlayMode.StopAll);
            _show = !_show;

            toggleButton.isToggled = _show;
        }

        /// <summary>
        /// Toggling is allowed only when something is active: a tutorial, objective, focus,
        /// highlight or a daily goal with a uid. Otherwise a localized info message is pushed
        /// instead.
        /// </summary>
        void OnShowClick()
        {
            if (currentTuto != null || _currentSpecificObjective != null || _currentFocusObj != null || _currentHightLight != null || (Game.instance.user.dailyGoal != null && !string.IsNullOrEmpty(Game.instance.user.dailyGoal.uid)))
            {
                ToggleShowInternal();
            }
            else
            {
                Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("warning_no_active_tutorial", true), InfoPanel.MessageType.Info);
            }
        }

        /// <summary>
        /// UI objects with a RectTransform are framed by their world corners, where index 0 is
        /// bottom-left and 2 is top-right. The pointer is then shown only if the current layer
        /// equals the layer of the camera that renders the object. Objects with a 2D collider are
        /// framed by its bounds through the iso camera and are hidden whenever any UI layer is
        /// open. Anything else hides the pointer.
        /// </summary>
        protected void HighLight(GameObject obj, bool showPointer)
        {
            _pointer.SetActive(showPointer);

            if (!showPointer)
            {
                return;
            }

            RectTransform rect = obj.GetComponent<RectTransform>();
            if (rect != null)
            {
                Camera targetCamera = WindowManager.FindCamera(rect);
                if (targetCamera != null)
                {
                    _pointer.SetActive(true);
                    var corners = new Vector3[4];
                    rect.GetWorldCorners(corners);
                    UpdatePointer(corners[0], corners[2], targetCamera);

                    // only show if target obj is in current layer
                    WindowStacksManager.UILayer objLayer = WindowManager.instance.currentLayer;
                    WindowStacksManager.UILayer currentLayer = WindowManager.instance.GetUILayer(targetCamera);
                    if (objLayer != currentLayer)
                    {
                        _pointer.SetActive(false);
                    }
                }
                else
                {
                    _pointer.SetActive(false);
                }
            }
            else if (obj.collider2D != null && IsoCamera.currentIsoCam != null)
            {
                UpdatePointer(obj.collider2D.bounds.min, obj.collider2D.bounds.max, IsoCamera.currentIsoCam.camera);
                if (WindowManager.instance.currentLayer != WindowStacksManager.UILayer.None)
                {
                    _pointer.SetActive(false);
                }
            }
            else
            {
                _pointer.SetActive(false);
            }
        }

        /// <summary>
        /// The description comes from the specific objective if there is one, else the localized
        /// tutorial description, else it is empty. Without an objective, currentTuto must not be
        /// null here.
        /// </summary>
        public void UpdateTexts()
        {
            if (_currentSpecificObjective != null)
            {
                descriptionText.text = _currentSpecificObjective.GetDescription();
            }
            else if (!String.IsNullOrEmpty(currentTuto.description))
            {
                descriptionText.text = Game.instance.text.GetText(currentTuto.description, true);
            }
            else
            {
                descriptionText.text = string.Empty;
            }

            // no timer for normal tutorial for now
            timerText.text = string.Empty;
        }

        /// <summary>
        /// Projects the target box to screen space and picks a side by where its top-right corner
        /// falls in the viewport. At (0.5, 0.3) the pointer sits on the top-right corner with no
        /// rotation. At (0.5, 0.9) it moves down by the box height and rotates -90. At (0.9, 0.9)
        /// it sits on the bottom-left corner, mirrored in x and rotated 90. At (0.9, 0.3) it sits
        /// on the bottom-left corner raised by the height, mirrored.
        /// </summary>
        void UpdatePointer(Vector3 worldBottomLeft, Vector3 worldTopRight, Camera cam)
        {
            Vector3 screenBottomLeft = cam.WorldToScreenPoint(worldBottomLeft);
            Vector3 screenTopRight = cam.WorldToScreenPoint(worldTopRight);
            Vector3 screenTRVP = cam.ScreenToViewportPoint(screenTopRight);
            // Box height in screen pixels, used to move the pointer to the opposite vertical edge.
            float height = screenTopRight.y - screenBottomLeft.y;

            Vector3 screenPointerPos = Vector3.zero;
            Vector3 screenPointerRotation = Vector3.zero;
            Vector3 screenPointerScale = new Vector3(_pointerScale, _pointerScale, 1.0f);

            if (screenTRVP.x < 0.8)
            {
                if (screenTRVP.y < 0.8)
                {
                    // bottom left
                    screenPointerPos = screenTopRight;
                }
                else
                {
                    // top left
                    screenPointerPos = screenTopRight + new Vector3(0, -height, 0);
                    screenPointerRotation = new Vector3(0, 0, -90);
                }
            }
            else
            {
                if (screenTRVP.y > 0.8)
                {
                    // bottom right
                    screenPointerPos = screenBottomLeft;
                    screenPointerScale = new Vector3(-_pointerScale, _pointerScale, 1.0f);
                    screenPointerRotation = new Vector3(0, 0, 90);
                }
                else
                {
                    // top right
                    screenPointerPos = screenBottomLeft + new Vector3(0, height, 0);
                    screenPointerScale = new Vector3(-_pointerScale, _pointerScale, 1.0f);
                }
            }

            // The chosen screen point is mapped into the popup camera's world space, and z is then
            // forced to -1.
            screenPointerPos = _popupCamera.ScreenToWorldPoint(screenPointerPos);
            _pointer.transform.position = new Vector3(screenPointerPos.x, screenPointerPos.y, -1.0f);
            _pointer.transform.localScale = screenPointerScale;
            _pointer.transform.localEulerAngles = screenPointerRotation;

            // Plays the pointer clip with StopAll each time the pointer is placed.
            _pointerAnimation.Play("TutorialPointer", PlayMode.StopAll);
        }

        /// <summary>
        /// Fills the localized description template with the remaining count and type-specific
        /// arguments. For example, quantity 10 and current 3 give 7 for {0}. A type not listed
        /// leaves quest empty, which blanks the text.
        /// </summary>
        void UpdateDailyGoal()
        {
            DailyGoal dailyGoal = Game.instance.user.dailyGoal;

            string quest = string.Empty;
            string description = Game.instance.text.GetText(dailyGoal.data.description, true);
            string itemName = string.Empty;
            string adventureName = string.Empty;
            string improvementName = string.Empty;

            switch (dailyGoal.type)
            {
                case "ci":
                case "si":
                    // craft/sell n item x
                    itemName = Game.instance.data.FindItem(dailyGoal.what).name;
                    // When extra is above zero, a localized quality label is put before the item
                    // name; extra 2 reads key "item_quality_2".
                    itemName = dailyGoal.extra > 0 ? /* enhanced item */ string.Format("{0} {1}", Game.instance.data.GetText("item_quality_" + dailyGoal.extra), itemName) : itemName;
                    quest = string.Format(description, dailyGoal.quantity - dailyGoal.current, itemName);
                    break;
                case "ct":
                case "st":
                    // craft/sell n item c
                    string itemType = Game.instance.text.GetText(dailyGoal.what, true);
                    quest = string.Format(description, dailyGoal.quantity - dailyGoal.current, itemType);
                    break;
                case "qt":
                    // n quest lv y
                    adventureName = Game.instance.text.GetAdventuresText(Game.instance.data.FindAdventure(dailyGoal.what));
                    // extra is passed as the third argument, {2}, of the template.
                    quest = string.Format(description, dailyGoal.quantity - dailyGoal.current, adventureName, dailyGoal.extra);
                    break;
                case "qs":
                    // n quest x
                    itemName = Game.instance.data.FindItem(dailyGoal.what).name;
                    quest = string.Format(description, dailyGoal.quantity - dailyGoal.current, itemName);
                    break;
                case "cv":
                    // The name shown is that of the first improvement in the family keyed by
                    // dailyGoal.what.
                    improvementName = Game.instance.data.FindImprovementName(Game.instance.data.ImprovementFamilies[dailyGoal.what][0]);
                    quest = string.Format(description, dailyGoal.quantity - dailyGoal.current, improvementName);
                    break;
                case "tb":
                case "tf":
                    // battle n times/freeze n ennemies
                    quest = string.Format(description, dailyGoal.quantity - dailyGoal.current);
                    break;
            }

            descriptionText.text = quest;
        }

        /// <summary>
        /// Shows the time left until the goal's local finish time, compared with local
        /// DateTime.Now. Once that time has passed it shows "0s".
        /// </summary>
        void UpdateDailyGoalTimer()
        {
            if (Game.instance.user.Level < DAILY_GOAL_MIN_LEVEL)
            {
                return;
            }

            DailyGoal dailyGoal = Game.instance.user.dailyGoal;
            TimeSpan t = dailyGoal.localFinishAt - System.DateTime.Now;
            if (t.TotalMilliseconds > 0)
            {
                timerText.text = Utils.FormatTimeSpan(t);
            }
            else
            {
                timerText.text = "0s";
            }
        }
    }
}
