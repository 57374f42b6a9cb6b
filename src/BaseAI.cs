/*
 * Drives an isometric character on a floor grid: it loads a front-facing and a back-facing Spine
 * skeleton, walks them along a path of nav-mesh nodes, and picks which one shows and which way it
 * faces. Start either takes both skeletons from the pool or starts async loads. Update polls until
 * both are ready, then runs OnAssetsLoaded once and OnUpdate every frame. The currentPath setter
 * and OnUpdate share the nodes' baseAI reservations: a moving AI claims its destination node and
 * an idle AI claims the node it stands on. One-shot animations pause walking until AnimComplete
 * restores the saved skeleton and animation.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using Spine;

namespace Bellanor
{
    /// <summary>
    /// Subclasses supply OnStart, which runs once after both skeletons exist. They can override the
    /// arrival, colour, XP-state, destroy and click hooks.
    /// </summary>
    public abstract class BaseAI : InputBehaviour 
    {
        public const string IDLE_ANIM = "idle";
        public const string IDLE_ANIM2 = "idle2";
        public const string LEVEL_UP_ANIM = "levelup";
        public const string WALKING_ANIM = "walking";
        public const string INJURED_ANIM = "injured";
        public const string FISTPUMP_ANIM = "fistpump";

        /// <summary>
        /// Shadow alpha at full visibility; SetAlpha scales it down as the character fades.
        /// </summary>
        private const float AI_SHADOW_ALPHA = 0.5f;
        private const float DEFAULT_ANIM_SPEED = 1.25f;
        /// <summary>
        /// Number of quantised alpha levels in _colorCache; SetAlpha maps any alpha in 0..1 onto
        /// one of these indices.
        /// </summary>
        private const int NUM_ALPHA_STEPS = 32;
        public WorkerXpControl _workerXpControlPrefabs;
        /// <summary>
        /// White colours shared by all AIs, indexed by alpha step, so fading picks a prebuilt
        /// colour instead of making one each time.
        /// </summary>
        private static UnityEngine.Color[] _colorCache;

        protected WorkerXpControl _workerXpControl;
        protected Action onCreateAiBubble;
        /// <summary>
        /// Ordered nodes still to walk. First is the node just left and First.Next the node being
        /// walked to, so walking needs at least two entries.
        /// </summary>
        private LinkedList<NavMeshNode> _currentPath;
        protected NavMeshNode _currentTarget;
        protected bool _createAiBubble = true;
        protected bool _resetAnim = true;

        /// <summary>
        /// Every Spine material whose colour SetAlpha has changed, keyed by instance ID so each is
        /// kept once; OnDestroy resets them to white.
        /// </summary>
        private Dictionary<int, Material> _spineMaterials = new Dictionary<int, Material>();

        protected bool _hasXpControl = true;

        public int _isoX;
        public int _isoY;
        protected int _targetIsoX;
        protected int _targetIsoY;
        protected IsoSorting _isoSorting;
        public Vector2i goOutPos;
        private Vector3 _direction;
        protected SkeletonAnimation _frontAnimation;
        protected SkeletonAnimation _backAnimation;
        /// <summary>
        /// Animation name to resume after a one-shot animation, saved by PlayAnimationOnce.
        /// </summary>
        private string _restoreAnimName;
        protected eSkeletonType _currentSkeleton;
        /// <summary>
        /// Skeleton and animation applied on the last frame. OnUpdate compares against them so a
        /// walking animation isn't restarted every frame.
        /// </summary>
        private SkeletonAnimation _lastFrameActiveWorker;
        private string _lastFrameAnimation;
        protected bool _destroyWhenOnTarget;

        protected GameObject _frontSkeleton;
        protected GameObject _backSkeleton;
        protected AiFx _backFx;
        protected AiFx _frontFx;
        protected AiFx _currentFx;
        protected AiBubble _bubble;
        protected AnimCompleteAction _actionOnComplete;
        protected ParticleSystem _particles;

        protected bool _isMouseActive;
        protected bool _loaded;
        // Flag used for pooling, it means that the AI comes from the pool and is not been loaded with assetbundle
        protected bool _pooled;

        private LoadingReference _splineBackReference = new LoadingReference();
        private LoadingReference _splineFrontReference = new LoadingReference();

        private Floor _floor;

        /// <summary>
        /// Time of the last PlayAnimation call and a random 5-30 s delay; together they decide when
        /// an idle character plays its alternate idle.
        /// </summary>
        private float _animChangeTime;
        private float _animRandomTime;

        public GameObject xpTarget;
        public OnAiGoOut onAiGoOut;

        public bool manualXpControlUpdate;
        public SpriteRenderer shadow;
        public OnPlayAnim onPlayAnim;

        /// <summary>
        /// Skeleton to return to after a one-shot animation. Any value other than eInvalid means a
        /// one-shot is playing, and OnUpdate stops path movement meanwhile.
        /// </summary>
        private eSkeletonType _restoreSkeleton = eSkeletonType.eInvalid;

        /// <summary>
        /// The one AI marked as selected by a click, shared across all instances.
        /// </summary>
        private static BaseAI _selectedAi = null;

        protected float _scaleFactor = 0.7f;

        private string _frontName;
        private string _backName;

        private eAnimState _currentState = eAnimState.eOther;
        /// <summary>
        /// Maps animation names to the state tracked in _currentState; names not listed here count
        /// as eOther.
        /// </summary>
        private Dictionary<string, eAnimState> _statesByName = new Dictionary<string, eAnimState>();

        protected delegate void AnimCompleteAction();
        public delegate void OnAiGoOut(BaseAI ai);
        public delegate void OnPlayAnim(string animName);

        public float speed = 2.5f;

        /// <summary>
        /// Replacing the path also releases this AI's node reservation and hides its bubble.
        /// </summary>
        protected LinkedList<NavMeshNode> currentPath
        {
            get
            {
                return _currentPath;
            }

            set
            {
                // A non-empty old path means the reservation sits on its last node, and it is
                // cleared only if this AI still holds it.
                if (_currentPath != null && _currentPath.Count > 0)
                {
                    if (_currentPath.Last.Value.baseAI == this)
                    {
                        _currentPath.Last.Value.baseAI = null;
                    }
                }
                else if (_floor != null && (_currentPath != null || value != null))
                {
                    NavMeshNode node = floor.GetNavNode(_isoX, _isoY);
                    node.baseAI = null;
                }

                if (_bubble != null)
                {
                    _bubble.ScaleOut();
                }

                _currentPath = value;
            }
        }

        public Floor floor
        {
            get
            {
                // Accessing the floor before it is assigned fails the assertion in development
                // builds.
                Debug.Assert(_floor != null);
                return _floor;
            }

            set
            {
                Debug.Assert(value != null);
                _floor = value;
            }
        }

        public string aiName
        {
            get;
            set;
        }

        public string assetName
        {
            get;
            set;
        }

        protected abstract void OnStart();

        protected sealed override void Start()
        {
            // The cache is static, so only the first AI to start fills it. For i in 0..31 the
            // alpha is i/31, e.g. index 15 gives about 0.484.
            if (_colorCache == null)
            {
                _colorCache = new UnityEngine.Color[NUM_ALPHA_STEPS];
                for (int i = 0; i < NUM_ALPHA_STEPS; ++i)
                {
                    _colorCache[i] = new UnityEngine.Color(1, 1, 1, (float)i / (NUM_ALPHA_STEPS - 1));
                }
            }

            // Pins the top entry to exactly opaque, so full visibility doesn't depend on i/31
            // rounding.
            _colorCache[NUM_ALPHA_STEPS - 1] = new UnityEngine.Color(1, 1, 1, 1);

            base.Start();
            string frontPath = assetName + "_front";
            string backPath = assetName + "_back";

            //We have to check assets before loading from pool because assetbundle is initialized after user pool on release
            if (LoadingManager.instance.AssetExist(frontPath, typeof(GameObject)))
            {
                _frontName = frontPath;
            }
            else
            {
                _frontName = "thief_front";
            }

            if (LoadingManager.instance.AssetExist(backPath, typeof(GameObject)))
            {
                _backName = backPath;
            }
            else
            {
                _backName = "thief_back";
            }

            // Rounds the spawn position to the nearest grid cell so the AI starts on a nav node.
            Floor.GetRoundIsoPosFromLocalPos(transform.localPosition, out _isoX, out _isoY);

            _statesByName[IDLE_ANIM] = eAnimState.eIdle;
            _statesByName[WALKING_ANIM] = eAnimState.eWalking;
        
            GameObject frontObj = null;
            GameObject backObj = null;

            // Pooled skeletons are used only if both are available; if only one is acquired it
            // goes back to the pool and both are loaded instead.
            if (_pooled)
            {
                frontObj = Pool.instance.Acquire(_frontName);
                backObj = Pool.instance.Acquire(_backName);
            }

            if(frontObj != null && backObj != null)
            {
                _frontAnimation = frontObj.GetComponent<SkeletonAnimation>();
                _backAnimation = backObj.GetComponent<SkeletonAnimation>();

                OnAssetsLoaded();
            }
            else
            {
                if(frontObj != null)
                {
                    Pool.instance.Release(_frontName, frontObj);
                }
                if(backObj != null)
                {
                    Pool.instance.Release(_backName, backObj);
                }

                // The async loads finish later; IsAssetLoaded polls them from Update and completes
                // setup.
                _splineFrontReference.LoadAsync(_frontName, typeof(GameObject));
                _splineBackReference.LoadAsync(_backName, typeof(GameObject));
            }
        }

        /// <summary>
        /// Negative x scale mirrors a skeleton horizontally so one sideways animation serves both
        /// directions.
        /// </summary>
        static Vector3 _flipX = new Vector3(-1, 1, 1);

        /// <summary>
        /// Sends the AI to a free node on the shop floor, used when it stands on a blocked or
        /// unwalkable node.
        /// </summary>
        public virtual void MoveElsewhere()
        {
            NavMeshNode node = _floor.GetFreeNavNode(eFloorId.eShop, this);
            GoTo(node);
        }

        /// <summary>
        /// One-time setup after both skeletons exist. The front skeleton starts visible, and the
        /// back skeleton is parented but hidden until a back-facing move.
        /// </summary>
        private void OnAssetsLoaded()
        {
            float initialScale = _scaleFactor;

            _lastFrameActiveWorker = _frontAnimation;

            _frontAnimation.timeScale = DEFAULT_ANIM_SPEED;
            _backAnimation.timeScale = DEFAULT_ANIM_SPEED;

            _frontAnimation.loop = true;
            _frontSkeleton = _frontAnimation.gameObject;
            _frontSkeleton.transform.SetParent(transform);
            _frontSkeleton.transform.localPosition = Vector3.zero;
            _frontSkeleton.transform.localScale = Vector3.one;
            _frontSkeleton.SetActive(true);

            _backAnimation.loop = true;
            _backSkeleton = _backAnimation.gameObject;
            _backSkeleton.transform.parent = transform;
            _backSkeleton.transform.localPosition = Vector3.zero;
            _backSkeleton.transform.localScale = Vector3.one;
            _backSkeleton.SetActive(false);

            // The root is scaled by _scaleFactor while the skeletons keep unit scale; their x sign
            // alone carries the facing.
            transform.localScale = new Vector3(initialScale, initialScale, 1.0f);

            _isoSorting = GetComponent<IsoSorting>();

            if (_hasXpControl)
            {
                SpawnXpControl();
            }

            if (_createAiBubble)
            {
                CreateAiBubble();
            }

            Component[] particlesComponents = GetComponentsInChildren(typeof(ParticleSystem), true);
            if (particlesComponents.Length > 0)
            {
                _particles = particlesComponents[0] as ParticleSystem;
            }

            // OnStart runs after the XP control, bubble and particles exist, so subclasses can use
            // them. It also runs before the skeletons' AiFx components are read.
            OnStart();

            _frontFx = _frontSkeleton.GetComponent<AiFx>();
            _backFx = _backSkeleton.GetComponent<AiFx>();
            // A random initial facing.
            UpdateFlip(UnityEngine.Random.value > 0.5);

            _frontAnimation.renderer.sortingOrder = 0;
            _backAnimation.renderer.sortingOrder = 0;
        }

        /// <summary>
        /// Spine animation events turn on the particle effect of the skeleton chosen in
        /// PlayAnimation.
        /// </summary>
        private void OnFxEvent (Spine.AnimationState state, int trackIndex, Spine.Event e)
        {
            if (_currentFx != null)
            {
                _currentFx.particlesFx.SetActive (true);
            }
        }

        protected bool IsStarted()
        {
            return _frontAnimation != null;
        }

        /// <summary>
        /// Returns true once both skeletons exist. When the async loads are both done and the
        /// component is active, it instantiates them and runs OnAssetsLoaded, so setup happens on
        /// the first frame they are ready.
        /// </summary>
        private bool IsAssetLoaded()
        {
            // if it's pooled, it means that is already loaded
            if (_frontAnimation != null && _backAnimation != null)
            {
                return true;
            }

            if (_splineFrontReference.isLoaded && _splineBackReference.isLoaded
                && isActiveAndEnabled)
            {
                GameObject front = GameObject.Instantiate(_splineFrontReference.GetAsset<GameObject>()) as GameObject;
                GameObject back = GameObject.Instantiate(_splineBackReference.GetAsset<GameObject>()) as GameObject;

                _frontAnimation = front.GetComponent<SkeletonAnimation>();
                _backAnimation = back.GetComponent<SkeletonAnimation>();

                OnAssetsLoaded();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Nothing in OnUpdate runs until the skeletons exist, because it uses them without null
        /// checks.
        /// </summary>
        private void Update()
        {
            if (IsAssetLoaded())
            {
                OnUpdate();
            }
        }

        /// <summary>
        /// Each frame it either advances along the path or, when idle, claims its node. It then
        /// switches animation only on change, handles arrival, may play the alternate idle, and
        /// syncs alpha with the floor fade.
        /// </summary>
        protected virtual void OnUpdate()
        {
            SkeletonAnimation nextWorkerToProcess = null;
            string nextAnimationToUpdate = string.Empty;
            bool arrivedAtDestination = false;
            bool restoringSkeleton = _restoreSkeleton != eSkeletonType.eInvalid;

            // Walking is paused while a one-shot animation plays, so that animation isn't replaced
            // by walking.
            if (_currentPath != null && _currentPath.Count > 1 && !restoringSkeleton)
            {
                NavMeshNode current = _currentPath.First.Value;
                NavMeshNode target = _currentPath.First.Next.Value;
                int deltaX = target.isoPosition.x - current.isoPosition.x;
                int deltaY = target.isoPosition.y - current.isoPosition.y;

                bool flipped = false;
                nextAnimationToUpdate = WALKING_ANIM;

                // The grid step picks the skeleton. A step of -1 in x or y faces the viewer:
                // (3,3)->(2,3) uses the front skeleton mirrored, and (3,3)->(3,2) uses it
                // unmirrored. Other steps use the back skeleton, mirrored only when x grows, so
                // (3,3)->(3,4) is the back unmirrored.
                if (deltaY == -1 || deltaX == -1)
                {
                    _currentSkeleton = eSkeletonType.eFront;
                    flipped = deltaX == -1;
                    nextWorkerToProcess = _frontAnimation;
                }
                else
                {
                    _currentSkeleton = eSkeletonType.eBack;
                    flipped = deltaX == 1;
                    nextWorkerToProcess = _backAnimation;
                }

                UpdateVisibleSkeleton();

                Vector3 newScale = flipped ? _flipX : Vector3.one;
                _frontSkeleton.transform.localScale = newScale;
                _backSkeleton.transform.localScale = newScale;

                _currentTarget = target;

                _direction = target.position - transform.localPosition;
                _direction.z = 0;

                // Frame step toward the target. For example, speed 2.5 with deltaTime 0.02 gives a
                // step of 0.05.
                Vector3 delta = _direction.normalized * speed * Time.deltaTime;
                float deltaMagnitude = delta.magnitude;

                // The node counts as reached when the step would overshoot it (remaining 0.03 <
                // step 0.05) or when the step is zero. The grid position then becomes the target
                // cell and the node just left is dropped.
                if (deltaMagnitude == 0 || deltaMagnitude > _direction.magnitude)
                {
                  _isoX = _currentTarget.isoPosition.x;
                  _isoY = _currentTarget.isoPosition.y;
                    _currentPath.RemoveFirst();

                    // We are at target and reach to the end of path
                    if (_currentPath.Count == 1)
                    {
                        arrivedAtDestination = true;
                        currentPath = null;

                        // An AI that is leaving runs the Destroying hook and then removes itself.
                        if (_destroyWhenOnTarget)
                        {
                            Destroying();
                            InternalDestroy();
                        }

                        //fixing last pin
                        if (_currentPath == null)
                        {
                            nextWorkerToProcess = _frontAnimation;
                            SetFrontVisible();
                            nextAnimationToUpdate = IDLE_ANIM;
                        }

                        Vector3 fixScale = transform.localPosition;
                        fixScale.Set(_currentTarget.position.x, _currentTarget.position.y, transform.localPosition.z);
                    }
                    else
                    {
                        current = _currentPath.First.Value;
                        target = _currentPath.First.Next.Value;
                        Vector3 nextPathDir = (target.position - current.position).normalized;
                        nextPathDir.z = 0;
                        float turnDot = Vector3.Dot(_direction.normalized, nextPathDir);

                        // A dot product of 0.9 or more means the next segment keeps roughly the
                        // same heading (within about 26 degrees), so the step is applied. On a
                        // sharper turn the position doesn't change this frame.
                        if (turnDot < 0.9f)
                        {
                            Vector3 fixScale = transform.localPosition;
                            fixScale.Set(_currentTarget.position.x, _currentTarget.position.y, transform.localPosition.z);
                        }
                        else
                        {
                            transform.localPosition += delta;
                        }
                    }
                }
                else
                {
                    transform.localPosition += delta;
                }

                // DEBUG MESH NAV
                if (floor.showDebugMavMesh && _currentPath != null && _currentPath.Count > 1)
                {
                    Vector3 worldPosOffset = floor.WorldRootPos + new Vector3(0, -0.76666665f, -10);
                    for (LinkedListNode<NavMeshNode> linkedNode = _currentPath.First; linkedNode != _currentPath.Last; linkedNode = linkedNode.Next)
                    {
                        if (linkedNode.Next == null)
                        {
                            break;
                        }

                        NavMeshNode node = linkedNode.Value;
                        NavMeshNode nextNode = linkedNode.Next.Value;

                        UnityEngine.Debug.DrawLine(worldPosOffset + node.position, worldPosOffset + nextNode.position, UnityEngine.Color.red);
                    }
                }
            }
            else
            {
                //We only set the navmesh when there is no path in order to let to AI walk even if there is other AIs moving
                //passing over the nav
                NavMeshNode node = floor.GetNavNode(_isoX, _isoY);
                if (node.baseAI == null)
                {
                    node.baseAI = this;
                }

                //Sometimes AI is generated over big things or diagonal not walkable areas so we make sure to move out of there.
                if (node.blocked || !node.walkable)
                {
                    MoveElsewhere();
                }
            }

            if (nextWorkerToProcess != null)
            {
                // Compared against last frame so PlayAnimation, which may reset the skeleton, runs
                // only when facing or animation changes.
                if (nextWorkerToProcess != _lastFrameActiveWorker || nextAnimationToUpdate != _lastFrameAnimation)
                {
                    PlayAnimation(nextAnimationToUpdate, true);
                    _lastFrameActiveWorker = nextWorkerToProcess;
                    _lastFrameAnimation = nextAnimationToUpdate;
                }
            }

            // Leaving AIs skip the idle and arrival handling because they are being removed.
            if (!_destroyWhenOnTarget && arrivedAtDestination)
            {
                SetFrontVisible();
                PlayAnimation(IDLE_ANIM);
                OnArrivedAtTarget();
            }

            if (_currentState == eAnimState.eIdle)
            {
                // After staying idle longer than the random delay, plays the alternate idle once
                // if the skeleton has one. When it finishes, AnimComplete replays idle, which
                // restarts the timer.
                if (Time.time - _animChangeTime > _animRandomTime && _frontAnimation.state.Data.SkeletonData.FindAnimation(IDLE_ANIM2) != null)
                {
                    PlayAnimationOnce(IDLE_ANIM2, eSkeletonType.eFront, null);
                }   
            }

            // Characters fade out as the floor's fadeAlpha rises.
            float alpha = 1.0f - floor.fadeAlpha;

            //if renderer is not on floor mode, color must restart
            if (_lastFrameActiveWorker.alpha != alpha 
                || (_lastFrameActiveWorker.renderer.sharedMaterials[0] != null 
                && alpha != _lastFrameActiveWorker.renderer.sharedMaterials[0].color.a))
            {
                _lastFrameActiveWorker.alpha = alpha;
                SetAlpha(alpha);
            }

            _isoSorting.UpdateBounds();
        }

        /// <summary>
        /// Quantises alpha to a cache index: alpha 0.5 gives (int)(0.5*31) = 15. It then tints all
        /// materials of both skeletons, the bubble and subclass visuals with that colour. The
        /// shadow uses the unquantised alpha scaled to 0..0.5, so alpha 0.5 gives 0.25.
        /// </summary>
        private void SetAlpha(float alpha)
        {
            if (_backSkeleton == null || _frontSkeleton == null)
            {
                return;
            }

            int pos = (int)(alpha * (NUM_ALPHA_STEPS - 1));
            UnityEngine.Color color = _colorCache[pos];

            foreach (Material mat in _frontAnimation.renderer.sharedMaterials)
            {
                if (mat != null)
                {
                    mat.color = color;
                    _spineMaterials[mat.GetInstanceID()] = mat;
                }
            }

            foreach (Material mat in _backAnimation.renderer.sharedMaterials)
            {
                if (mat != null)
                {
                    mat.color = color;
                    _spineMaterials[mat.GetInstanceID()] = mat;
                }
            }

            if (_bubble)
            {
                _bubble.SetColor(color);
            }

            OnColorChange(color);

            float a = Mathf.Lerp(0, AI_SHADOW_ALPHA, alpha);
            color = new UnityEngine.Color(1f, 1f, 1f, a);

            shadow.color = color;
        }

        protected virtual void OnArrivedAtTarget()
        {
        }

        protected virtual void OnColorChange(UnityEngine.Color c)
        {
        }

        /// <summary>
        /// Shared materials tinted by SetAlpha are reset to white so the fade doesn't stay on them
        /// after this AI is gone. Listeners on onAiGoOut are notified before the bubble is
        /// destroyed.
        /// </summary>
        protected virtual void OnDestroy()
        {
            foreach (Material eMaterial in _spineMaterials.Values)
            {
                eMaterial.color = UnityEngine.Color.white;
            }
            _spineMaterials.Clear();

            _splineFrontReference.Unload();
            _splineBackReference.Unload();

            if (onAiGoOut != null)
            {
                onAiGoOut(this);
            }

            if (_workerXpControl != null)
            {
                _workerXpControl.OnStateChange -= OnXpControlStateChange;
            }
            if (_bubble != null)
            {
                Game.instance.DestroyObject(_bubble.gameObject);
            }
        }

        /// <summary>
        /// Pooled skeletons are released back to the pool under the names they were acquired with
        /// before this object is destroyed. Their references are cleared so later skeleton code
        /// exits early.
        /// </summary>
        private void InternalDestroy()
        {
            if (_pooled)
            {
                if (_frontSkeleton != null)
                {
                    Pool.instance.Release(_frontName, _frontSkeleton);
                    _frontSkeleton.SetActive(false);
                    _frontSkeleton = null;
                    _frontAnimation = null;
                }

                if (_backSkeleton != null)
                {
                    Pool.instance.Release(_backName, _backSkeleton);
                    _backSkeleton.SetActive(false);
                    _backSkeleton = null;
                    _backAnimation = null;
                }
            }

            Game.instance.DestroyObject(gameObject);
        }

        protected void UpdateVisibleSkeleton()
        {
            if (_backSkeleton == null || _frontSkeleton == null)
            {
                return;
            }

            if (_currentSkeleton == eSkeletonType.eBack)
            {
                _backSkeleton.SetActive(true);
                _frontSkeleton.SetActive(false);
            }
            else
            {
                _backSkeleton.SetActive(false);
                _frontSkeleton.SetActive(true);
            }
        }

        protected void SetBackVisible()
        {
            _currentSkeleton = eSkeletonType.eBack;
            UpdateVisibleSkeleton();
        }

        protected void SetFrontVisible()
        {
            _currentSkeleton = eSkeletonType.eFront;
            UpdateVisibleSkeleton();
        }

        /// <summary>
        /// Plays on whichever skeleton is active. The loop argument doesn't change the skeletons'
        /// own loop flag. When it is false, the Complete handler is registered and the callback
        /// stored, replacing any earlier one, so the first completion ends the one-shot.
        /// </summary>
        protected void PlayAnimation(string animName, bool loop = true, AnimCompleteAction action = null)
        {
            if (_backSkeleton == null || _frontSkeleton == null)
            {
                return;
            }

            SkeletonAnimation workerToProcess = _backSkeleton.activeSelf ? _backAnimation : _frontAnimation;
            _currentFx = _backSkeleton.activeSelf ? _backFx : _frontFx;

            workerToProcess.AnimationName = animName;

            if (_resetAnim)
            {
                workerToProcess.Reset();
            }

            if (_currentFx != null)
            {
                workerToProcess.state.Event += OnFxEvent;
            }

            if (_statesByName.ContainsKey(animName))
            {
                _currentState = _statesByName[animName];
            }
            else
            {
                _currentState = eAnimState.eOther;
            }

            // Any animation change restarts the alternate-idle timer with a new random delay
            // between 5 and 30 s.
            _animChangeTime = Time.time;
            _animRandomTime = UnityEngine.Random.Range(5.0f, 30.0f);

            if (!loop)
            {
                workerToProcess.state.Complete += AnimComplete;

                if (_actionOnComplete != null)
                {
                    _actionOnComplete = null;
                }
                _actionOnComplete = action;
            }

            if (onPlayAnim != null)
            {
                onPlayAnim(animName);
            }

            _lastFrameAnimation = animName;
        }

        /// <summary>
        /// Ends a one-shot animation: shows the saved skeleton again and resumes the saved
        /// animation as a loop. Clearing _restoreSkeleton lets walking continue. The callback runs
        /// once, then the handler unsubscribes and normal speed returns.
        /// </summary>
        private void AnimComplete(Spine.AnimationState state, int trackIndex, int loopCount)
        {
            _currentSkeleton = _restoreSkeleton;
            UpdateVisibleSkeleton();

            if (_restoreAnimName != null)
            {
                PlayAnimation(_restoreAnimName);
            }

            _restoreSkeleton = eSkeletonType.eInvalid;

            if (_actionOnComplete != null)
            {
                _actionOnComplete();
                _actionOnComplete = null;
            }

            state.Complete -= AnimComplete;
            _frontAnimation.timeScale = DEFAULT_ANIM_SPEED;
            _backAnimation.timeScale = DEFAULT_ANIM_SPEED;
        }

        /// <summary>
        /// Saves the current skeleton and its animation so AnimComplete can return to them.
        /// animSpeed applies to both skeletons until completion.
        /// </summary>
        protected void PlayAnimationOnce(string animName, eSkeletonType skeleton, AnimCompleteAction action, float animSpeed = DEFAULT_ANIM_SPEED)
        {
            _restoreAnimName = _currentSkeleton == eSkeletonType.eBack ? _backAnimation.AnimationName : _frontAnimation.AnimationName;
            _restoreSkeleton = _currentSkeleton;
            _currentSkeleton = skeleton;
            UpdateVisibleSkeleton();

            _frontAnimation.timeScale = animSpeed;
            _backAnimation.timeScale = animSpeed;

            PlayAnimation(animName, false, action);
        }

        protected void UpdateFlip(bool flipped)
        {
            _frontSkeleton.transform.localScale = new Vector3(flipped ? -1 : 1, 1, 1);
            _backSkeleton.transform.localScale = new Vector3(flipped ? -1 : 1, 1, 1);
        }

        public void GoOutAndDestroy()
        {
            GoOutAndDestroy(goOutPos);
        }

        /// <summary>
        /// Ignored while already walking out. It paths to outPos and flags removal on arrival; if
        /// no path exists, the AI is removed at once.
        /// </summary>
        protected void GoOutAndDestroy(Vector2i outPos)
        {
            if (_currentPath != null && _destroyWhenOnTarget)
            {
                return;
            }

            if (_bubble != null)
            {
                _bubble.ScaleOut();
            }

            currentPath = floor.FindPath(new Vector2i(_isoX, _isoY), outPos, this);
            _destroyWhenOnTarget = true;

            if (_currentPath == null)
            {
                InternalDestroy();
            }
        }

        /// <summary>
        /// The grid position is recomputed from the transform before pathfinding, since a moving AI
        /// may be between cells. Clearing the destroy flag cancels a pending exit.
        /// </summary>
        public void GoTo(NavMeshNode target)
        {
            Floor.GetRoundIsoPosFromLocalPos(transform.localPosition, out _isoX,out _isoY);
            currentPath = floor.FindPath(new Vector2i(_isoX, _isoY), target.isoPosition, this);
            _destroyWhenOnTarget = false;
        }

        /// <summary>
        /// Copies path, exit, target and grid position from another AI, moving the target node's
        /// reservation to this one. It snaps the transform to the grid cell. _loaded records that
        /// the state came from another instance.
        /// </summary>
        public void Load(BaseAI ai)
        {
            _loaded = true;

            currentPath = ai._currentPath;
            goOutPos = ai.goOutPos;
            _currentTarget = ai._currentTarget;
            if (_currentTarget != null)
            {
                _currentTarget.baseAI = this;
            }

            _targetIsoX = ai._targetIsoX;
            _targetIsoY = ai._targetIsoY;

            _isoX = ai._isoX;
            _isoY = ai._isoY;
            transform.localPosition = _isoX * Floor.xUnitVector + _isoY * Floor.yUnitVector;
        }

        public void CreateAiBubble()
        {
            // Created at most once. The bubble hangs from a child root set slightly in front on z,
            // starts hidden, and onCreateAiBubble fires afterwards.
            if (_bubble == null)
            {
                GameObject bubbleRoot = new GameObject();
                bubbleRoot.name = "BubbleRoot";
                bubbleRoot.transform.SetParent(transform, false);

                bubbleRoot.transform.localPosition = new Vector3(0, 0, -0.48f);

                _bubble = Game.instance.assets.CloneGameObject<AiBubble>("ai_bubble");
                _bubble.parent = bubbleRoot.transform;
                _bubble.gameObject.SetActive(false);

                Utils.Fire(onCreateAiBubble);
            }
        }

        /// <summary>
        /// Moves to the cell at once. Clearing the path drops the old reservation, and the idle
        /// branch of OnUpdate claims the new node.
        /// </summary>
        public void Teleport(Vector2i target)
        {
            transform.localPosition = target.x * Floor.xUnitVector + target.y * Floor.yUnitVector;
            _isoX = target.x;
            _isoY = target.y;

            currentPath = null;

            _currentTarget = null;
        }

        /// <summary>
        /// Finishes the current journey at once: a leaving AI is removed, and a walking one jumps
        /// to its last node and is handled as arrived.
        /// </summary>
        public void DestroyOrTeleport()
        {
            if (_destroyWhenOnTarget)
            {
                currentPath = null;
                InternalDestroy();
            }
            else if (currentPath != null)
            {
                Teleport(currentPath.Last.Value.isoPosition);
                SetFrontVisible();
                PlayAnimation(IDLE_ANIM);
                OnArrivedAtTarget();
            }
        }

        /// <summary>
        /// Particles are hidden during the level-up animation; OnLevelupFinished is its completion
        /// callback and shows them again.
        /// </summary>
        public void PlayLevelupAnim()
        {
            if (_particles != null)
            {
                _particles.gameObject.SetActive(false);
            }
            PlayAnimationOnce(LEVEL_UP_ANIM, eSkeletonType.eFront, OnLevelupFinished);

            Game.instance.fxManager.LevelUpAi(this);
        }

        protected void OnLevelupFinished()
        {
            if (_particles != null)
            {
                _particles.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Only one AI holds _isMouseActive at a time; selecting this one clears the flag on the
        /// previous one.
        /// </summary>
        protected override void OnInputMouseUpAsButton()
        {
            if (_selectedAi != null)
            {
                _selectedAi._isMouseActive = false;
            }
            _isMouseActive = true;
            _selectedAi = this;
        }
        /// <summary>
        /// Spawned once, and only when a prefab is assigned. The control updates itself unless
        /// manualXpControlUpdate is set.
        /// </summary>
        private void SpawnXpControl()
        {
            if (_workerXpControl != null || _workerXpControlPrefabs == null)
            {
                return;
            }

            _workerXpControl = Control.Clone<WorkerXpControl>(_workerXpControlPrefabs, false);
            _workerXpControl.InitWorkerAi(this);
            _workerXpControl.OnStateChange += OnXpControlStateChange;
            _workerXpControl.autoUpdate = !manualXpControlUpdate;
        }

        protected virtual void OnXpControlStateChange()
        {
        }

        protected virtual void Destroying()
        {
        }

        /// <summary>
        /// Clickable when the user flag forces it, when the "sell_item" tutorial flag is set, or
        /// when the user's level is above that tutorial's level.
        /// </summary>
        public virtual bool CanClick()
        {
            TutorialData initial_tutorial = Game.instance.data.tutorials["sell_item"];
            bool tutorialFinished = Game.instance.user.Tutorials.HasFlag(initial_tutorial.index);
            bool levelReach = Game.instance.user.Level > initial_tutorial.level;

            return (Game.instance.user.ForceCanClickOnVisitor || (tutorialFinished || levelReach));
        }
    }
}
