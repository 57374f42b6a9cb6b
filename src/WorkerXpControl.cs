/*
 * Shows a world-space XP bar over a worker or customer and animates it through a small state
 * machine. Level or XP change events from the NPC update a target ratio and level and may start
 * the cycle. From Deactivated the bar fades in, fills toward the target, holds for a moment, fades
 * out and deactivates. Update advances whichever state is current every frame. Each state
 * assignment fires OnStateChange. Particles play while the bar is filling and stop while it holds
 * or fades.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor {
    public class WorkerXpControl : Control {

        public enum ControlState {
            Deactivated,
            FadeIn,
            Progress,
            ProgressEndTime,
            FadeOut
        }

        public BaseAI baseAi;
        public Image backgroundImage;
        public Image fillImage;
        public Slider slider;
        public GameObject rootLayout;

        /// <summary>
        /// Toggled along with rootLayout, because its effect is not applied again when an
        /// already-awoken layout is reactivated.
        /// </summary>
        ParentSorting _parentSorting;

        public System.Action OnStateChange {get;set;}

        ControlState _state;
        public ControlState state {
            get { return _state; }
            set {
                _state = value;
                if(OnStateChange != null)
                    Utils.Fire(OnStateChange);
            }
        }

        BaseNpc _npc;
        /// <summary>
        /// The target level and XP ratio read from the NPC, which the displayed values chase.
        /// </summary>
        long _currentLevel;

        float _currentXpRatio;
        /// <summary>
        /// What the slider currently shows; it lags behind the target so level-ups can be animated.
        /// </summary>
        long _displayLevel;
        float _displayXpRatio;

        public float fadeTime = 0.5f;
        public float progressEndTime = 3;
        public float progressSpeed = 2;

        public bool autoUpdate = true;

        float _currentFade = 0;
        float _currentProgressEndTime = 0;

        ParticleSystem[] particles;

        /// <summary>
        /// Particles and ParentSorting are gathered here, before Start, so InitWorkerAi can use
        /// them.
        /// </summary>
        protected override void Awake () {
            base.Awake();

            particles = gameObject.GetComponentsInChildren<ParticleSystem>();

            var parentSorting = GetComponent<ParentSorting>();
            if(parentSorting)
                _parentSorting = parentSorting;
        }		

        protected override void Start () {
            base.Start();

            // The AI name is looked up first among workers, then among customers; with no match,
            // Start returns early, with no subscriptions and no initial slider value.
            _npc = Game.instance.user.FindWorkerByUid(baseAi.aiName);
            if(_npc == null)
                _npc = Game.instance.user.FindCustomerByUid(baseAi.aiName);
			
			if(_npc == null)
				return;
			
            _currentLevel = _npc.Level.value;

            if(_currentLevel < Game.instance.data.Constants.maximumHeroLevel) {
                // normalize the xp in a ratio
                _currentXpRatio = (float)_npc.Xp.value/(float)_npc.nextLevelXp;
            } else {
                _currentXpRatio = 1;
            }
            
            // Display starts equal to the target, so nothing animates until a change arrives.
            _displayXpRatio = _currentXpRatio;
            _displayLevel = _currentLevel;

            if(autoUpdate) {
                _npc.Level.onChange += OnLevelChange;
                _npc.Xp.onChange += OnXpChange;
            } 

            slider.value = _displayXpRatio;

            // assume we are inactive;
            // this is so ParentSorting's Awake method will still be called
            SetControlActive(false);
            StopParticles();
        }

        protected override void OnDestroy ()
        {
            // Handlers are removed only when they were added, that is when an NPC was found and
            // autoUpdate was set.
            if(_npc != null && autoUpdate) {
                _npc.Level.onChange -= OnLevelChange;
                _npc.Xp.onChange -= OnXpChange;
            }
            base.OnDestroy ();
        }

        /// <summary>
        /// Start reads baseAi.aiName, so an AI assigned here has to be set before Start runs.
        /// </summary>
        public void InitWorkerAi(BaseAI workerAi) {
            baseAi = workerAi;
            transform.SetParent(baseAi.transform);

            // set camera refrence for world space UI
            GetComponent<Canvas>().worldCamera = baseAi.floor._camera;
            // Zero local position and unit scale center the canvas on the AI after reparenting.
            GetComponent<RectTransform>().localPosition = new Vector3(0,0,0);
            GetComponent<RectTransform>().localScale = Vector3.one;

            // The control's and every particle's sorting is tied to the AI object, so the bar
            // draws in the AI's sorting order.
            _parentSorting.sortingParent = baseAi.gameObject;
            foreach(var p in particles) {
                var ps = p.GetComponent<ParentSorting>();
                if(ps != null) {
                    ps.sortingParent = baseAi.gameObject;
                }
            }
        }

        // Progress the current control
        bool AdvanceProgress() {
            // With progressSpeed 2, filling the whole bar takes half a second.
            _displayXpRatio += Time.deltaTime * progressSpeed;

            // At the target level the ratio is clamped to the target, and true is returned once it
            // is reached, ending the Progress state.
            if(_displayLevel == _currentLevel) {
                if(_displayXpRatio > _currentXpRatio) {
                    _displayXpRatio = _currentXpRatio;
                }
                slider.value = _displayXpRatio;
                return _displayXpRatio == _currentXpRatio;
            }

            // Below the target level the bar wraps: e.g. level 3 at 0.9 with target level 4 at 0.2
            // passes 1, resets to 0 at level 4, then later frames clamp at 0.2.
            if(_displayXpRatio > 1) {
                // play a special effect
                _displayXpRatio = 0;
                _displayLevel ++;                
                baseAi.PlayLevelupAnim();

                // The camera pans to the AI only in the workshop layout, and only for a Worker
                // whose free value is positive; the current zoom is kept.
                if(IsoCamera.currentIsoCam != null
                   && Game.instance.views.layout is LayoutWorkshop
                   && _npc is Worker
                   && (_npc as Worker).free > 0
                  ) {
                    IsoCamera.currentIsoCam.SetWantedZoomAndPosition(
                        IsoCamera.currentIsoCam.zoom,
                        baseAi.transform.position.x,
                        baseAi.transform.position.y,
                        5);
                }
            }

            slider.value = _displayXpRatio;

            return false;
        }

        // triggered when the player levels up
        void OnLevelChange(object sender, CallbackArg e) {
            UpdateCurrentXpAndLevel();
        }

        // trigged when the player gains experience
        void OnXpChange(object sender, CallbackArg e) {
            UpdateCurrentXpAndLevel();
        }

        public void UpdateCurrentXpAndLevel() {
            _currentLevel = _npc.Level.value;

            if(_currentLevel < Game.instance.data.Constants.maximumHeroLevel) {
                // normalize the xp in a ratio
                _currentXpRatio = (float)_npc.Xp.value/(float)_npc.nextLevelXp;
            } else {
                _currentXpRatio = 1;
            }

            // depending on our current state, determine how we should decide
            // our control state (or even if we should)
            switch(state) {
                // Only these three states change; in FadeIn and Progress the running animation
                // picks up the new target on its own.
                case ControlState.Deactivated: {
                    // Activate and start fading in
                    state = ControlState.FadeIn;
                    // A fresh fade starts from zero; FadeOut to FadeIn below keeps the current
                    // fade, so the alpha rises again from where it was.
                    _currentFade = 0;
                }
                break;

                case ControlState.ProgressEndTime: {
                     // re-activate and start progressing towards the new value
                     state = ControlState.Progress;
                }
                break;

                case ControlState.FadeOut: {
                    // re-activate and start fading in
                    state = ControlState.FadeIn;
                }
                break;
            }
        }

        void SetControlActive(bool active) {
            // Acting only on a change lets Update call this every frame in Deactivated at no cost.
            if(rootLayout.activeInHierarchy != active) {
                rootLayout.SetActive(active);

                // If we're activating this and it's already done the Awake method,
                // the parent sorting script won't get applied unless we explicitly do it here
                _parentSorting.enabled = active;
            }
        }

        void Update() {
            switch (state) {
                case ControlState.Deactivated: {
                    SetControlActive(false);
                } break;

                case ControlState.FadeIn: {
                    StartParticles();
                    SetControlActive(true);

                    // advance the fade and the progress
                    _currentFade += Time.deltaTime;

                    // check to see if the current fade is done
                    if(_currentFade > fadeTime) {
                        _currentFade = fadeTime;
                        state = ControlState.Progress;
                    }

                    // E.g. fadeTime 0.5 and 0.25 seconds elapsed gives alpha 0.5.
                    SetFadeAlpha(_currentFade/fadeTime);
                } break;

                case ControlState.Progress: {
                    StartParticles();

                    if(AdvanceProgress()) {
                        _currentProgressEndTime = 0;
                        state = ControlState.ProgressEndTime;
                    } 
                } break;

                case ControlState.ProgressEndTime: {
                    StopParticles();

                    _currentProgressEndTime += Time.deltaTime;
                    // The full bar stays visible for progressEndTime seconds, 3 by default, before
                    // fading out.
                    if(_currentProgressEndTime > progressEndTime) {
                        state = ControlState.FadeOut;
                    }
                } break;

                case ControlState.FadeOut: {
                    StopParticles();

                    // opposite of fade in
                    _currentFade -= Time.deltaTime;

                    // check to see if the current fade is done
                    if(_currentFade < 0) {
                        _currentFade = 0;
                        state = ControlState.Deactivated;
                    }

                    SetFadeAlpha(_currentFade/fadeTime);
                } break;
            }
        }

        void SetFadeAlpha(float alpha) {
            // Color is a struct, so each color is copied, its alpha changed and the copy written
            // back, keeping the RGB values.
            var tempBackgroundImageColor = backgroundImage.color;
            tempBackgroundImageColor.a = alpha;
            backgroundImage.color = tempBackgroundImageColor;

            var tempBForegroundImageColor = fillImage.color;
            tempBForegroundImageColor.a = alpha;
            fillImage.color = tempBForegroundImageColor;
        }

        void StartParticles() {
            foreach(var p in particles) {
                // Checking isPlaying keeps the per-frame calls from restarting particles that are
                // already running.
                if(!p.isPlaying) {
                    p.Play();
                }
            }
        }
        void StopParticles() {
            foreach(var p in particles) {
                if(p.isPlaying) {
                    p.Stop();
                }
            }
        }
    }
}
