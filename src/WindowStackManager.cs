/*
 * Manages one window stack together with its dim background, camera blur, close button and open
 * and close animations. AddWindow records whether the window skips the blur, starts its open clip
 * on the state machine and pushes it. The stack's push and pop events then set the background and
 * blur. RemoveWindow either pops at once or plays the top window's close clip, then pops every
 * close requested meanwhile when the clip ends, showing the click catcher during the wait. The
 * close button is ignored for enableClosingAfter seconds after every push.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using UnityEngine.UI;


namespace Bellanor
{
    public class WindowStackManager : MonoBehaviour
    {
        public WindowStack stack;

        public Canvas baseCanvas;
        public CanvasScaler baseCanvasScaler;
        public Camera baseCamera;

        public CameraBlur cameraBlur;

        public Image background;
        public Image clickCatcher;
        public Button closeButton;

        public float enableClosingAfter = 0.5f;

        public bool disableClose { get; set; }
        public bool playAnim { get; set; }

        public Control current { get { return stack.current; } }
        /// <summary>
        /// Zero when any window on this stack skipped the blur, otherwise one below this stack's
        /// camera. WindowStacksManager treats zero as a cue to use the next stack down.
        /// </summary>
        public float currentDepth { get { return _ignoreBlurControls.Count > 0 ? 0 : baseCamera.depth - 1f; } }

        float _canCloseTimer = 0f;
        bool _canClose = false;
        /// <summary>
        /// Close clicks since the last push, counted even when the close was ignored.
        /// </summary>
        int _closeCount = 0;
        /// <summary>
        /// Number of windows to pop when the running close animation ends.
        /// </summary>
        int _popCount = 0;

        /// <summary>
        /// Windows added with ignoreBlur, in push order, so RemoveWindow can match the one being
        /// closed.
        /// </summary>
        Stack<Control> _ignoreBlurControls = new Stack<Control>();

        bool _clickCatcherEnabled = false;

        /// <summary>
        /// Whether the window most recently added or removed skips the blur. It is set before the
        /// stack event that reads it.
        /// </summary>
        bool _ignoreBlur = false;

        Machine _animMachine;
        /// <summary>
        /// Plays one clip on an Animation and stops once the clip ends or the Animation is
        /// destroyed. The callback is fired from TransitionOut, when the machine leaves this state.
        /// </summary>
        class PlayAnim : State
        {
            Animation _anim;
            string _animName;
            System.Action _callback;

            public PlayAnim(Animation anim, string animName, System.Action callback)
            {
                _anim = anim;
                _animName = animName;
                _callback = callback;
            }

            override protected void TransitionIn(State previous)
            {
                base.TransitionIn(previous);

                _anim.Play(_animName, PlayMode.StopAll);
            }

            override protected State.Result Update()
            {
                if (_anim == null || !_anim.isPlaying)
                {
                    return State.Result.Stop;
                }

                return State.Result.Continue;
            }

            override protected void TransitionOut(State next)
            {
                base.TransitionOut(next);

                Utils.Fire(_callback);
            }
        }

        void Start()
        {
            playAnim = true;
            stack.onPop += OnStackPop;
            stack.onPush += OnStackPush;

            closeButton.onClick.AddListener(OnClose);

            _animMachine = new Machine("AnimMachine");
        }

        void OnDestroy()
        {
            stack.onPop -= OnStackPop;
            stack.onPush -= OnStackPush;

            closeButton.onClick.RemoveListener(OnClose);
        }

        void Update()
        {
            // Counts up from each push until closing is allowed.
            if (!_canClose)
            {
                _canCloseTimer += Time.deltaTime;

                if (_canCloseTimer >= enableClosingAfter)
                {
                    _canClose = true;
                }
            }

            if (_animMachine.started)
            {
                _animMachine.Update();
            }
        }

        public void AddWindow(Control control, bool ignoreBlur = false)
        {
          // While WindowManager forces an aspect ratio, no window gets the blur.
          if (WindowManager.instance.forceApsctRatio > 0) 
          {
                  ignoreBlur = true;
          }
            
            WindowTransition transition = control.GetComponent<WindowTransition>();

            // Set before Push because OnStackPush reads it during the push.
            _ignoreBlur = ignoreBlur;
            if (ignoreBlur)
            {
                _ignoreBlurControls.Push(control);
            }

            if (playAnim && transition != null && transition.transitionIn != null)
            {
                _animMachine.TransitionTo(new PlayAnim(control.animation, transition.transitionIn.name, null));
            }
            else if (_animMachine.started)
            {
                _animMachine.Stop();
            }

            stack.Push(control);
        }

        public void RemoveWindow()
        {
            // While a close animation is pending, this close is for the window below those
            // already counted in _popCount.
            Control control = stack.windows.ElementAtOrDefault(_popCount);

            if (control != null)
            {
                // Restored before Pop so that OnStackPop knows whether this window had skipped the
                // blur. With a close already pending, the blur comes back if either window had it.
                bool blurPending = _popCount > 0 && !_ignoreBlur;
                _ignoreBlur = false;
                if (_ignoreBlurControls.Count > 0 && _ignoreBlurControls.Peek() == control)
                {
                    _ignoreBlurControls.Pop();
                    _ignoreBlur = !blurPending;
                }

                WindowTransition transition = control.GetComponent<WindowTransition>();

                // Once a close is pending, every further request joins it whatever its own clip.
                // Otherwise only windows with a close clip wait, and only while playAnim is set.
                if (_popCount > 0 || (playAnim && transition != null && transition.transitionOut != null))
                {
                    _popCount++;

                    // Only the first request starts the clip and the click catcher, and later ones
                    // just raise _popCount. For example, closing A and then B below it before A's
                    // clip ends gives _popCount 2, and both are popped when the clip finishes.
                    if (!_clickCatcherEnabled)
                    {
                       
                        _clickCatcherEnabled = true;
                        clickCatcher.gameObject.SetActive(true);

                        _animMachine.TransitionTo(new PlayAnim(control.animation, transition.transitionOut.name, () =>
                        {
                            for (int i = 0; i < _popCount; i++)
                            {
                                stack.Pop();
                            }

                            _clickCatcherEnabled = false;
                            clickCatcher.gameObject.SetActive(false);
                            _popCount = 0;
                        }));

                    }
                }
                else
                {
                    // With no clip, the window is popped at once and OnStackPop runs now.
                    stack.Pop();
                }
            }
        }

        public void RemoveAllWindow()
        {
            stack.PopAll();
        }

        void OnStackPush()
        {
            ResetClose();

            background.enabled = true;
            // Dimmed to 75% black while any window on the stack skipped the blur, and transparent
            // otherwise.
            background.color = _ignoreBlurControls.Count > 0 ? new Color(0f, 0f, 0f, 0.75f) : new Color(0f, 0f, 0f, 0f);

            if (cameraBlur != null && !_ignoreBlur)
            {
                cameraBlur.Blur();
            }
        }

        void OnStackPop()
        {
            // Hidden once the stack is empty. The blur is lifted only if the removed window had
            // it, as recorded in _ignoreBlur by RemoveWindow.
            background.enabled = stack.current != null;
            background.color = _ignoreBlurControls.Count > 0 ? new Color(0f, 0f, 0f, 0.75f) : new Color(0f, 0f, 0f, 0f);

            if (cameraBlur != null && !_ignoreBlur)
            {
                cameraBlur.ResumeNormalRender();
            }
        }

        /// <summary>
        /// A click within enableClosingAfter of a push is ignored but counted, so a second click
        /// closes. For example, after a push, a click at 0.1 s does nothing and sets _closeCount to
        /// 1, and a click at 0.2 s closes.
        /// </summary>
        void OnClose()
        {
            if (!disableClose)
            {
                if (_canClose || _closeCount > 0)
                {
                    Game.instance.soundManager.PlaySound(eSoundId.eSFX_MenuClose, null);
                    RemoveWindow();
                }
            }

            _closeCount++;
        }

        void ResetClose()
        {
            _canClose = false;
            _canCloseTimer = 0f;
            _closeCount = 0;
        }
    }
}
