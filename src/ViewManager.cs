/*
 * Switches the screen between ViewLayout objects and keeps track of standalone views. SetLayout<T>
 * only records a request. On a later frame, Update picks the request up while Idle, and the
 * private SetLayout moves views from the old layout to the new one, queues the rest for removal
 * and starts loading whatever is still missing. Update then steps one state per frame through
 * loading, waiting for the optional ViewLayoutTransition to allow a freeze, unloading or pooling
 * old views, instantiating new ones, a few spin frames, and waiting for the transition to finish.
 * Clicks on the window stacks are disabled from the start of a change until it returns to Idle.
 * Views made by ViewCreate live in a separate list and are not touched by layout changes.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Opencoding.CommandHandlerSystem;
using System;
using System.Reflection;
using Opencoding.Utility;

namespace Bellanor
{
    /// <summary>
    /// Awake stores this component in the static instance, so the last one awakened is the one
    /// reachable through instance; Shutdown unloads everything and clears it.
    /// </summary>
    public class ViewManager : MonoBehaviour
    {
        /// <summary>
        /// Payload for onLayoutCreated and onLayoutDispose; the constructor is internal, so only
        /// this assembly can create it.
        /// </summary>
        public class LayoutEvent : EventArgs
        {
            private ViewLayout _layout;

            internal LayoutEvent(ViewLayout layout)
            {
                _layout = layout;
            }

            public ViewLayout layout
            {
                get
                {
                    return _layout;
                }
            }
        }

        /// <summary>
        /// Payload for onViewCreated and onViewDispose, carrying the affected view.
        /// </summary>
        public class ViewEvent : EventArgs
        {
            private View _view;

            internal ViewEvent(View view)
            {
                _view = view;
            }

            public View view
            {
                get
                {
                    return _view;
                }
            }
        }

        /// <summary>
        /// Update moves through these states in numeric order, one transition per frame at most,
        /// and only Idle accepts a new request.
        /// </summary>
        private enum ChangeLayoutState
        {
            Idle = 0,
            LoadingViews = 1,
            WaitToUnloadingOldViews = 2,
            UnloadingOldViews = 3,
            CloningViews = 4,
            SpinFrames = 5,
            WaitForTransition = 6,
        }

        /// <summary>
        /// Plain delegate fields rather than events, so any caller can replace them as well as add
        /// to them; both are invoked through Utils.Fire.
        /// </summary>
        public Action onViewLoaded;
        public Action OnViewLayoutUnloaded;
        public event EventHandler<LayoutEvent> onLayoutCreated;
        public event EventHandler<LayoutEvent> onLayoutDispose;
        public event EventHandler<ViewEvent> onViewCreated;
        public event EventHandler<ViewEvent> onViewDispose;
        /// <summary>
        /// Switched to the new layout at the very start of a change, so while loading it already
        /// refers to the target layout, not the one on screen.
        /// </summary>
        ViewLayout _layout;
        /// <summary>
        /// Pending request written by SetLayout&lt;T&gt; and consumed by Update in the Idle state.
        /// </summary>
        ViewLayout _requestedLayout;
        ViewLayoutTransition _viewLayoutTransition;
        ViewManager.ChangeLayoutState _changeLayoutState = ViewManager.ChangeLayoutState.Idle;
        /// <summary>
        /// Keyed by concrete view type, so a layout can show only one view of each type;
        /// Dictionary.Add throws on a duplicate.
        /// </summary>
        Dictionary<Type, View> _layoutViews = new Dictionary<Type, View>();
        /// <summary>
        /// Views removed from the layout but kept alive until the transition allows a freeze.
        /// </summary>
        List<View> _unLoadingLayoutViews = new List<View>();
        /// <summary>
        /// References for views being loaded for the new layout; CloningViews searches them by the
        /// View component type of their asset.
        /// </summary>
        List<LoadingReference> _loadingLayoutViews = new List<LoadingReference>();
        /// <summary>
        /// Inactive views whose poolView flag was set, reused by exact type in later layouts
        /// instead of being reloaded.
        /// </summary>
        List<View> _pooledLayoutViews = new List<View>();
        List<View> _views = new List<View>();
        /// <summary>
        /// LoadView checks these prefabs before asking the asset loader; NonSerialized keeps Unity
        /// from saving the list.
        /// </summary>
        [NonSerialized]
        public List<View> preloadedViewPrefabs = new List<View>();

        int _spinFrame;
        /// <summary>
        /// _spinFrame goes 1, 2, 3, 4, 5 and the state ends when it exceeds 4, so SpinFrames lasts
        /// five Updates.
        /// </summary>
        private const int TRANSITION_SPIN_FRAME_COUNT = 4;

        /// <summary>
        /// When set, BeginTransition receives true, and the view is disposed on the first
        /// WaitForTransition frame.
        /// </summary>
        View _overrideTransitionFadeInView;

        /// <summary>
        /// Set at every change, including a change to null; while non-null,
        /// Resources.UnloadUnusedAssets runs after the new views are created.
        /// </summary>
        [SerializeField]
        ViewLayout _previousLayout;

        public ViewLayout layout
        {
            get
            {
                return _layout;
            }
        }

        public ViewLayout previousLayout
        {
            get
            {
                return _previousLayout;
            }
        }

        public ViewLayoutTransition viewLayoutTransition
        {
            get
            {
                return _viewLayoutTransition;
            }
            set
            {
                _viewLayoutTransition = value;
            }
        }

        public static ViewManager instance
        {
            get;
            private set;
        }

        public void Awake()
        {
            instance = this;
        }

        /// <summary>
        /// UnloadLayout runs before instance is cleared, so any handler it fires can still reach
        /// the manager.
        /// </summary>
        public void Shutdown()
        {
            UnloadLayout();
            instance = null;
        }

        /// <summary>
        /// Return current layout if it is castable to T, otherwise null.
        /// Main use case is in WindowManager's implement to decide of window is openable before transfer to actual window.
        /// </summary>
        /// <returns>current ViewLayout / null</returns>
        public T GetLayout<T>()
            where T : ViewLayout
        {
            // Returns null when there is no layout or its type is unrelated; a subclass of T
            // counts as a match.
            return _layout as T;
        }

        /// <summary>
        /// Returns true if current layout is castable to T.
        /// </summary>
        /// <returns></returns>
        public bool IsInLayout<T>()
            where T : ViewLayout
        {
            T layout = GetLayout<T>();
            return layout != null;
        }

        /// <summary>
        /// Returns true if current layout is castable to T and didn't find anythin to transition to.
        /// Simple use case: if you want to do somtihing only if there is nothing going to change the layout.
        /// </summary>
        /// <returns></returns>
        public bool IsInReadyLayout<T>()
            where T : ViewLayout
        {
            // False during any change step, even after _layout already points to a T.
            return IsInLayout<T>() && _changeLayoutState == ViewManager.ChangeLayoutState.Idle;
        }

        /// <summary>
        /// whether this viewmanager is doing anythign to change currentView layout;
        /// </summary>
        /// <returns></returns>
        public bool IsIdle()
        {
            return _changeLayoutState == ViewManager.ChangeLayoutState.Idle;
        }

        public bool IsInTransition()
        {
            return !IsIdle();
        }

        /// <summary>
        /// Set requested ViewLayout state. Set this requested flag and actual transition can take 1~2 frame behind.
        /// </summary>
        public void SetLayout<T>()
            where T : ViewLayout, new()
        {
            // The current selection is cleared first, even when the request turns out to be a
            // no-op.
            GameModule.UnselectCurrent(true);

            ViewLayout layout = GetLayout<T>();
            // Already in T: any pending request is dropped. For example, in layout A, asking for B
            // and then for A before the next Update cancels B.
            if (layout != null)
            {
                _requestedLayout = null;
                return;
            }

            if (_requestedLayout != null)
            {
                // This compares exact types, unlike GetLayout's cast, so a pending request for a
                // subclass of T is replaced by a new T.
                if (_requestedLayout.GetType() != typeof(T))
                {
                    _requestedLayout = new T();
                }
            }
            else
            {
                _requestedLayout = new T();
            }
        }

        public T GetLayoutView<T>() where T : View
        {
            View view = null;
            // Exact-type lookup; if nothing is registered or the cast fails, this returns null.
            _layoutViews.TryGetValue(typeof(T), out view);
            return view as T;
        }

        /// <summary>
        /// Create current View and add it into view storage.
        /// </summary>
        public T ViewCreate<T>() where T : View
        {
            // The view is tracked in _views rather than the layout dictionary, so it survives
            // layout changes and must be released with ViewDispose. ViewInit runs before
            // onViewCreated fires.
            var view = LoadView(typeof(T)) as T;
            _views.Add(view);
            view.ViewInit();

            Utils.Fire(onViewCreated, this, new ViewEvent(view));

            return view;
        }

        public View ViewCreate(Type type)
        {
            View view = LoadView(type);
            _views.Add(view);
            view.ViewInit();

            Utils.Fire(onViewCreated, this, new ViewEvent(view));

            return view;
        }

        /// <summary>
        /// Add a overrideTransitionFadeout which will take effect next layout transition.
        /// There can be only one overrideTransitionFadeout otherwise there will be assert in debug built.
        /// </summary>
        /// <param name="v"></param>
        public void SetOverrideTransitionFadeInView(View v)
        {
            // A second different view trips the assert; the same view may be set again.
            Debug.Assert(_overrideTransitionFadeInView == null || _overrideTransitionFadeInView == v);
            _overrideTransitionFadeInView = v;
        }

        /// <summary>
        /// Force unload every view in the layout and stored layout.
        /// This function is tied to the lifecycle of Module, should not used else where.
        /// </summary>
        public void UnloadLayout()
        {
            // A change in progress is abandoned: the transition is cancelled, pending loads are
            // disposed, and views waiting for removal are destroyed instead of pooled.
            if (_changeLayoutState != ViewManager.ChangeLayoutState.Idle)
            {
                if (_viewLayoutTransition != null)
                {
                    _viewLayoutTransition.Cancel();
                }

                _loadingLayoutViews.ForEach((v) =>
                {
                    v.Dispose();
                });
                _loadingLayoutViews.Clear();

                foreach (var view in _unLoadingLayoutViews)
                {
                    UnloadView(view);
                }
                _unLoadingLayoutViews.Clear();

                _changeLayoutState = ViewManager.ChangeLayoutState.Idle;
            }

            // Keys are copied because LayoutUnregisterView removes entries, and changing the
            // dictionary while enumerating Keys would throw.
            foreach (var it in _layoutViews.Keys.ToArray())
            {
                var view = _layoutViews[it];
                LayoutUnregisterView(view);
                UnloadView(view);
            }

            _layoutViews.Clear();

            // Pooled views are destroyed too, so nothing from earlier layouts stays in memory.
            foreach (var view in _pooledLayoutViews)
                UnloadView(view);
            _pooledLayoutViews.Clear();

            _layout = null;
            _requestedLayout = null;
        }

        /// <summary>
        /// Call Hide, ViewHide if is visiable and Dispose the view, and remove from stored in viewmanager.
        /// </summary>
        public void ViewDispose(View view)
        {
            // ViewHide runs only for visible views, then onViewDispose fires before the view is
            // destroyed.
            if (view.visible)
                view.ViewHide();
            _views.Remove(view);

            Utils.Fire(onViewDispose, this, new ViewEvent(view));
            UnloadView(view);
        }

        /// <summary>
        /// Helper function to find any loaded views with index by type.
        /// </summary>
        public T GetView<T>()
            where T : View
        {
            // Only the first view whose exact type is T; views of subclasses are not returned.
            var view = _views.Find(v => v.GetType() == typeof(T));
            return view as T;
        }

        /// <summary>
        /// Helper function to find ALL loaded views with index by type.
        /// </summary>
        public IEnumerable<T> GetViews<T>()
        {
            // Lazy query: it reads _views when enumerated, not when called. Because the filter
            // requires the exact type T, Cast<T> cannot fail.
            var view = _views.Where(v => v.GetType() == typeof(T));
            return view.Cast<T>();
        }



        private void LayoutRegisterView(View layoutView)
        {
            // Pooled views were deactivated, so they are turned back on before ViewShow.
            if (!layoutView.gameObject.activeInHierarchy)
                layoutView.gameObject.SetActive(true);
            _layoutViews.Add(layoutView.GetType(), layoutView);

            layoutView.ViewShow();
        }

        /// <summary>
        /// onViewDispose fires here although the view is only hidden; it may still be pooled or
        /// carried over.
        /// </summary>
        private void LayoutUnregisterView(View layoutView)
        {
            layoutView.ViewHide();
            _layoutViews.Remove(layoutView.GetType());

            Utils.Fire(onViewDispose, this, new ViewEvent(layoutView));

        }

        private void AsyncUnloadLayoutView(View view)
        {
            // Only views built in CloningViews get a LoadingReference, so this path expects those
            // views. The object stays alive in _unLoadingLayoutViews until UnloadingOldViews.
            Debug.Assert(view.LoadingReference != null);
            _unLoadingLayoutViews.Add(view);
            LayoutUnregisterView(view);
        }

        private void AsyncLoadLayoutView(Type type)
        {
            LoadingReference loadingReference = null;

            // A pooled view of this type supplies its existing reference, so the LoadingViews
            // check passes without a new load. CloningViews then takes the pooled view itself.
            var pooledView = _pooledLayoutViews.Find(i => i.GetType() == type);
            if (pooledView != null)
            {
                loadingReference = pooledView.LoadingReference;
            }
            else
            {
                loadingReference = new LoadingReference();
                // Assets are looked up by the view's class name.
                loadingReference.LoadAsync(type.Name, typeof(GameObject));
            }

            _loadingLayoutViews.Add(loadingReference);
        }


        void Update()
        {
            //init view list empty, manager set request layout, make change to reach it
            switch (_changeLayoutState)
            {
                case ViewManager.ChangeLayoutState.Idle:
                    // The request is cleared before SetLayout runs, so a new SetLayout<T> during
                    // the change queues the next one.
                    if (_requestedLayout != null)
                    {
                        WindowManager.instance.stacksManager.disableClick = true;
                        var newLayout = _requestedLayout;
                        _requestedLayout = null;
                        SetLayout(newLayout);
                    }
                    break;

                case ViewManager.ChangeLayoutState.LoadingViews:
                    // Waits until every reference reports isLoaded; an empty list counts as done
                    // on the first check.
                    bool loadingDone = true;
                    foreach (var loadingReference in _loadingLayoutViews)
                    {
                        if (!loadingReference.isLoaded)
                        {
                            loadingDone = false;
                            break;
                        }
                    }

                    if (loadingDone)
                    {
                        if (_viewLayoutTransition != null)
                        {
                            _viewLayoutTransition.OnLoadingDone();
                        }
                        _changeLayoutState = ViewManager.ChangeLayoutState.WaitToUnloadingOldViews;
                    }
                    break;

                case ViewManager.ChangeLayoutState.WaitToUnloadingOldViews:
                    // The transition decides when old views may be removed, through CanFreeze;
                    // without a transition, unloading starts on the next frame.
                    if (_viewLayoutTransition != null)
                    {
                        var transitionCompleteFreeze = _viewLayoutTransition.CanFreeze();
                        if (transitionCompleteFreeze)
                        {
                            _changeLayoutState = ViewManager.ChangeLayoutState.UnloadingOldViews;
                        }
                    }
                    else
                    {
                        _changeLayoutState = ViewManager.ChangeLayoutState.UnloadingOldViews;
                    }
                    break;

                case ViewManager.ChangeLayoutState.UnloadingOldViews:
                    foreach (var view in _unLoadingLayoutViews)
                    {
                        // Pooled views are deactivated and kept for reuse; all others are shut
                        // down and destroyed.
                        if (!view.poolView)
                            UnloadView(view);
                        else
                        {
                            view.gameObject.SetActive(false);
                            _pooledLayoutViews.Add(view);
                        }
                    }
                    _unLoadingLayoutViews.Clear();

                    _changeLayoutState = ViewManager.ChangeLayoutState.CloningViews;
                    Utils.Fire(OnViewLayoutUnloaded);
                    break;

                case ViewManager.ChangeLayoutState.CloningViews:
                    var createdView = new List<View>();
                    // Only fields left null after carry-over are filled. For example, with fields
                    // X carried over, Y pooled and Z loaded, X is skipped, Y comes out of the
                    // pool, and Z is instantiated from its loaded asset.
                    foreach (FieldInfo it in _layout._viewFields.Values)
                    {
                        if (it.GetValue(_layout) == null)
                        {
                            var newView = _pooledLayoutViews.Find(i => i.GetType() == it.FieldType);
                            if (newView != null)
                            {
                                _pooledLayoutViews.Remove(newView);
                            }
                            else
                            {
                                // Each loaded asset is matched to the field by its View
                                // component's type; the assert requires that a matching load
                                // exists.
                                var loadingReference = _loadingLayoutViews.Find(i => i.GetAsset<GameObject>().GetComponent<View>().GetType() == it.FieldType);
                                Debug.Assert(loadingReference != null);

                                var newGameObject = Instantiate(loadingReference.GetAsset<GameObject>()) as GameObject;
                                Debug.Assert(newGameObject != null);

                                newView = newGameObject.GetComponent<View>();
                                Debug.Assert(newView != null);

                                // Storing the reference keeps the asset tied to this view, which
                                // AsyncUnloadLayoutView later expects.
                                newView.LoadingReference = loadingReference;

                                newView.ViewInit();
                            }

                            createdView.Add(newView);
                            it.SetValue(_layout, newView);
                        }
                    }

                    // The references now belong to the instantiated or pooled views, so the list
                    // is simply emptied.
                    _loadingLayoutViews.Clear();

                    // Subscribers see the filled layout before its new views are registered and
                    // shown.
                    Utils.Fire(onLayoutCreated, this, new LayoutEvent(_layout));
                    foreach (var view in createdView)
                    {
                        LayoutRegisterView(view);
                    }

                    _spinFrame = 0;
                    _changeLayoutState = ViewManager.ChangeLayoutState.SpinFrames;

                    if (_previousLayout != null)
                    {
                        Resources.UnloadUnusedAssets();
                    }
                    break;

                case ViewManager.ChangeLayoutState.SpinFrames:
                        _spinFrame++;
                        if (_spinFrame > TRANSITION_SPIN_FRAME_COUNT)
                        {
                            if (_viewLayoutTransition != null)
                            {
                                _viewLayoutTransition.OnFreezeDone(_layout);
                            }

                            _changeLayoutState = ViewManager.ChangeLayoutState.WaitForTransition;
                        }
                        break;

                case ViewManager.ChangeLayoutState.WaitForTransition:
                    // The override fade-in view is disposed on the first frame of this state,
                    // whether or not the transition is done.
                    if (_overrideTransitionFadeInView != null)
                    {
                        ViewDispose(_overrideTransitionFadeInView);
                        _overrideTransitionFadeInView = null;
                    }

                    if (_viewLayoutTransition != null)
                    {
                        // The state stays here until the transition reports idle, and clicks
                        // remain disabled until then.
                        if (_viewLayoutTransition.IsIdle())
                        {
                            WindowManager.instance.stacksManager.disableClick = false;
                            _changeLayoutState = ViewManager.ChangeLayoutState.Idle;
                        }
                    }
                    else
                    {
                        WindowManager.instance.stacksManager.disableClick = false;
                        _changeLayoutState = ViewManager.ChangeLayoutState.Idle;
                    }
                    // onViewLoaded fires once per change, on the Update where the state returns to
                    // Idle.
                    if (_changeLayoutState == ViewManager.ChangeLayoutState.Idle)
                        Utils.Fire(onViewLoaded);
                    // After a soft reconnect, all system-stack windows are closed once and the
                    // flag is reset.
                    if (Game.instance.trySoftReconnect)
                    {
                        WindowManager.instance.stacksManager.systemStack.RemoveAllWindow();
                        Game.instance.trySoftReconnect = false;
                    }
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Starts a change: records the old layout, switches _layout, hands views over, and starts
        /// loads. It must only be called while Idle, since Update advances from LoadingViews.
        /// </summary>
        private void SetLayout(ViewLayout newLayout)
        {
            Debug.Assert(_changeLayoutState == ViewManager.ChangeLayoutState.Idle);
            _changeLayoutState = ViewManager.ChangeLayoutState.LoadingViews;

            var oldLayout = _layout;
            _previousLayout = _layout;
            _layout = newLayout;

            // Leaving to no layout: every old view is queued for removal and no transition,
            // loading or FX shutdown is started.
            if (newLayout == null)
            {
                //Leave the layout, take off all stuff
                if (oldLayout != null)
                {
                    Utils.Fire(onLayoutDispose, this, new LayoutEvent(oldLayout));

                    foreach (var it in oldLayout._viewFields)
                    {
                        FieldInfo info = it.Value;
                        View view = info.GetValue(oldLayout) as View;

                        AsyncUnloadLayoutView(view);
                        info.SetValue(oldLayout, null);
                    }

                    oldLayout.Dispose();
                }

                return;
            }

            // During a soft reconnect no transition is started. The third argument tells the
            // transition whether an override fade-in view is present.
            if (_viewLayoutTransition != null && !Game.instance.trySoftReconnect)
            {
                if (_overrideTransitionFadeInView != null)
                {
                    _viewLayoutTransition.BeginTransition(oldLayout, _layout.GetType(), true);
                }
                else
                {
                    _viewLayoutTransition.BeginTransition(oldLayout, _layout.GetType(), false);
                }
            }

            if (oldLayout != null)
            {
                Utils.Fire(onLayoutDispose, this, new LayoutEvent(oldLayout));

                // A view whose field name also exists in the new layout moves there without
                // reloading, and the types must match. Any other view is queued for removal.
                foreach (var it in oldLayout._viewFields)
                {
                    string key = it.Key;
                    FieldInfo info = it.Value;
                    View view = info.GetValue(oldLayout) as View;

                    FieldInfo fieldInfoWithSameName;
                    if (_layout._viewFields.TryGetValue(key, out fieldInfoWithSameName))
                    {
                        Debug.Assert(info.FieldType == fieldInfoWithSameName.FieldType, "same field name accross Layout must be of the same type");
                        fieldInfoWithSameName.SetValue(_layout, view);
                    }
                    else
                    {
                        AsyncUnloadLayoutView(view);
                    }
                    // The old layout's field is cleared so it no longer refers to the moved or
                    // removed view before it is disposed.
                    info.SetValue(oldLayout, null);
                }

                //after we remove all the layoutview, dispose the temp data for it.
                oldLayout.Dispose();
            }

            // Loads start only for fields still empty after carry-over.
            foreach (var it in _layout._viewFields.Values)
            {
                if (it.GetValue(_layout) == null)
                    AsyncLoadLayoutView(it.FieldType);
            }
            Game.instance.fxManager.ShutDownFx();
        }

        /// <summary>
        /// Check if there is a prefab registered for preload with given type
        /// </summary>
        private GameObject GetPreloadedViewPrefab(Type type)
        {
            // Exact type match; the first matching prefab wins.
            foreach (var view in preloadedViewPrefabs)
            {
                if (view.GetType() == type)
                    return view.gameObject;
            }

            return null;
        }

        /// <summary>
        /// Actaully load the view with game objec and view component.
        /// </summary>
        /// <param name="type"></param>
        private View LoadView(Type type)
        {
            var prefab = GetPreloadedViewPrefab(type);
            if (prefab == null)
            {
                prefab = Game.instance.assets.LoadGameObject(type.Name);
            }
            // Unlike layout views, standalone views load and instantiate synchronously within the
            // call.
            var gameObject = Instantiate(prefab) as GameObject;
            var view = gameObject.GetComponent<View>();

            Debug.Assert(view != null, "Loaded View {0} type don't have View component in the prefab", type.Name);
            Debug.Assert(view.GetType() == type, "Loaded View {0} not match is view component type {1}", type.Name, view.GetType().Name);

            return view;
        }

        /// <summary>
        /// Actual unloaf the game object, and its loading reference. (load reference should unload the gameObject when done)
        /// </summary>
        /// <param name="view"></param>
        private void UnloadView(View view)
        {
            // The view shuts down and releases its own data before its GameObject is destroyed.
            view.ViewShutdown();
            view.Dispose();
            Game.instance.DestroyObject(view.gameObject);
        }

    }
}
