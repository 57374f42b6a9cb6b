/*
 * Moves a worker between working and idling. StartWork records a module and, once the AI has
 * started, walks to the module's anchor tile (or teleports there while visiting) and marks the
 * module in use. Arriving at the module plays the working animation from the back, with particles
 * bursting on animation events. StopWork frees the module and sends the worker to a free workshop
 * node. In the player's own shop a level-up marker fades in while the worker's free count is above
 * zero, and it waits for any running XP animation to finish.
 */
using UnityEngine;

namespace Bellanor
{
    public class WorkerAI : BaseAI
    {
        /// <summary>
        /// The module being worked on, null while idle; it may be set before OnStart, which then
        /// starts the work.
        /// </summary>
        private GameModule _workingModule;
        private Worker _worker;


        public WorkerLevelUpControl workerLevelUpControlPrefab;
        private WorkerLevelUpControl _workerLevelUpControl;
        const string WORKING_ANIM = "working";

        /// <summary>
        /// False once the color alpha is 0.95 or lower; while false, working events do not burst
        /// particles.
        /// </summary>
        bool _visible = true;

        void Awake()
        {
            _createAiBubble = false;
        }

        public GameModule workingModule {
            get { return _workingModule; }
        }

        protected override void OnStart()
        {
            if (_workingModule == null)
            {
                SetFrontVisible();
                PlayAnimation(IDLE_ANIM, true);
            }
            else
            {
                // A module stored before the AI started is worked on now.
                StartWork(_workingModule);
            }

            _worker = Game.instance.user.FindWorkerByUid(aiName);

            // The level-up marker and the change subscription exist only for a found worker
            // outside visiting; the direct call sets the marker's first state.
            if (_worker != null && !Game.instance.visiting)
            {
                _worker.callbackContext.onChanges += OnWorkerChange;
                _workerLevelUpControl = Control.Clone<WorkerLevelUpControl>(workerLevelUpControlPrefab, false);
                _workerLevelUpControl.worker = _worker;
                _workerLevelUpControl.transform.SetParent(transform, false);
                OnWorkerChange (null, null);
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            if (_worker != null)
            {
                _worker.callbackContext.onChanges -= OnWorkerChange;
            }
        }


        public void StartWork(GameModule module)
        {
            _workingModule = module;
            if (!IsStarted())
            {
                return;
            }

            // The target tile is the module position plus its anchor offset, for example (4,6) +
            // (1,0) = (5,6).
            Vector2i pos = module.IsoPosition + module.anchor;
            if(Game.instance.visiting)
            {
                Teleport(pos);
            }

            Vector2i currentPos = new Vector2i(_isoX, _isoY);
            // If the worker already stands on that tile, no path is built and arrival runs at
            // once.
            if (pos != currentPos)
            {
                currentPath = floor.FindPath(currentPos, pos, this);
            }
            else
            {
                currentPath = null;
                OnArrivedAtTarget();
            }
            // The module is marked in use even while the worker is still walking to it.
            module.currentlyUsed = true;
        }

        /// <summary>
        /// The front view is restored in every case; with no module the method stops there and no
        /// new path is made.
        /// </summary>
        public void StopWork()
        {
            SetFrontVisible();
            if (_workingModule == null)
            {
                return;
            }
            _workingModule.currentlyUsed = false;

            _workingModule = null;
            if (_particles != null)
            {
                _particles.gameObject.SetActive(false);
            }
                    
            currentPath = floor.FindPath(
                new Vector2i(_isoX, _isoY),
                floor.GetFreeNavNode(eFloorId.eWorkshop, this).isoPosition,
                this
                );
        }

        protected override void OnArrivedAtTarget()
        {
            // Arrivals count only at a module; reaching a plain workshop node changes nothing
            // here.
            if(_workingModule == null)
            {
                return;
            }

            SetBackVisible();
            PlayAnimation(WORKING_ANIM, true);
            Spine.AnimationState skel = _backAnimation.state;
            skel.Event += OnWorkingEvent;

            if (_particles != null)
            {
                _particles.gameObject.SetActive(true);
            }

            // The worker faces the same way the module is flipped.
            UpdateFlip(_workingModule.flipped);
        }

        /// <summary>
        /// A working worker refuses to move; an idle one walks to any free workshop node.
        /// </summary>
        public override void MoveElsewhere()
        {
            if (_workingModule != null)
            {
                return;
            }


            NavMeshNode navNode;

            //can move anywhere
            navNode = floor.GetFreeNavNode(eFloorId.eWorkshop, this);
            GoTo(navNode);
        }

        protected override void OnColorChange(Color c)
        {
            if (_workerLevelUpControl != null)
            {
                _workerLevelUpControl.SetColor(c);
            }
            // A threshold of 0.95 rather than 1 counts nearly opaque tints as visible.
            _visible = c.a > .95f;
        }
        
        /// <summary>
        /// The event's content is ignored, so any event from the back skeleton triggers a burst
        /// while the worker is visible.
        /// </summary>
        void OnWorkingEvent(Spine.AnimationState state, int trackIndex, Spine.Event e)
        {
            if (_particles != null && _visible)
            {
                _particles.Play(true);
            }
        }
        /// <summary>
        /// The detail view opens only in the player's own shop, when CanClick allows it, and for a
        /// found worker.
        /// </summary>
        protected override void OnInputMouseUpAsButton()
        {
            if (!CanClick() || Game.instance.visiting)
            {
                return;
            }

            if (_worker != null)
            {
                ViewDetail view = Game.instance.views.ViewCreate<ViewDetail>();
                view.worker = _worker;
                view.ViewShow();
            }
        }

        void OnWorkerChange(object sender, CallbackArgs e)
        {
            // The level-up marker changes only while no XP animation is running. Otherwise
            // OnXpControlStateChange rechecks it at Deactivated.
            if (_workerXpControl == null || _workerXpControl.state == WorkerXpControl.ControlState.Deactivated)
            {
                if (_worker != null && _worker.free > 0)
                {
                    _workerLevelUpControl.FadeIn();
                }
                else
                {
                    if (_workerLevelUpControl != null && _workerLevelUpControl.gameObject.activeInHierarchy)
                    {
                        _workerLevelUpControl.FadeOut();
                    }
                }
            }
        }

        /// <summary>
        /// The marker hides when the XP animation starts fading in and is checked again once that
        /// animation is deactivated.
        /// </summary>
        protected override void OnXpControlStateChange()
        {
            if (_workerXpControl.state == WorkerXpControl.ControlState.FadeIn)
            {
                if (_workerLevelUpControl != null)
                {
                    _workerLevelUpControl.FadeOut();
                }
            }

            if (_workerXpControl.state == WorkerXpControl.ControlState.Deactivated)
            {
                OnWorkerChange(null, null);
            }
        }
    }
}
