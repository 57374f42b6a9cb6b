using UnityEngine;
using UnityEngine.EventSystems;

namespace Bellanor
{
    /// <summary>
    /// Base of every UI piece. A control is made with Clone, which hands it out initialized, and
    /// ended with Destroy, which shuts it down and destroys its object. Initialize and Shutdown run
    /// once each: a control made another way is initialized at Start, and one destroyed another
    /// way is shut down at OnDestroy.
    /// </summary>
    public class Control : UIBehaviour
    {
        enum Stage
        {
            New,
            Initializing,
            Ready,
            ShutDown,
        }

        Stage _stage = Stage.New;

        /// <summary>
        /// Debug switch from the cheat view. No pool exists: Clone always makes a fresh copy and
        /// Destroy always destroys, whichever way the switch or Clone's pooled flag is set.
        /// </summary>
        public static bool ControlPoolEnabled { get; set; }

        /// <summary>
        /// Initialize has returned and Shutdown has not begun.
        /// </summary>
        internal bool initialized
        {
            get { return _stage == Stage.Ready; }
        }

        internal bool isShutDown
        {
            get { return _stage == Stage.ShutDown; }
        }

        public RectTransform rectTransform
        {
            get { return transform as RectTransform; }
        }

        /// <summary>
        /// Instantiates the prefab at the scene root and initializes the copy; the caller places it
        /// with SetParent. pooled marks controls a pool could recycle (see ControlPoolEnabled).
        /// </summary>
        public static T Clone<T>(T prefab, bool pooled = false) where T : Control
        {
            T control = Instantiate(prefab);
            control.InitializeOnce();
            return control;
        }

        /// <summary>
        /// Shuts the control down at once and destroys its whole object (not only the component)
        /// through the game's own destroy: at the end of the frame, or at once while the game tears down.
        /// </summary>
        public static void Destroy(Control control)
        {
            if (control != null)
            {
                control.ShutdownOnce();
                Game.Destroy(control.gameObject);
            }
        }

        /// <summary>
        /// Puts child under parent, keeping the child's local layout.
        /// </summary>
        public static void SetParent(RectTransform child, RectTransform parent)
        {
            child.SetParent(parent, false);
        }

        public void SetParent(RectTransform parent)
        {
            SetParent(rectTransform, parent);
        }

        public void SetParent(Control parent)
        {
            SetParent(rectTransform, parent.rectTransform);
        }

        public void AddChild(Control child)
        {
            child.SetParent(this);
        }

        protected override void Start()
        {
            base.Start();
            InitializeOnce();
        }

        protected override void OnDestroy()
        {
            ShutdownOnce();
            base.OnDestroy();
        }

        protected virtual void Initialize()
        {
        }

        protected virtual void Shutdown()
        {
        }

        void InitializeOnce()
        {
            if (_stage == Stage.New)
            {
                _stage = Stage.Initializing;
                Initialize();
                _stage = Stage.Ready;
            }
        }

        /// <summary>
        /// Shutdown runs only for a control that was initialized; a control never initialized is
        /// just marked, so it is not initialized later.
        /// </summary>
        void ShutdownOnce()
        {
            var stage = _stage;
            _stage = Stage.ShutDown;
            if (stage == Stage.Initializing || stage == Stage.Ready)
            {
                Shutdown();
            }
        }
    }
}
