/*
 * Routes UI windows onto three stacked layers, keeps the game's input mode in step with whether
 * any layer holds a window, and adapts canvas scaling to the screen's aspect ratio. Init must run
 * before anything reads instance, because it locates the scene's WindowManager and hides the input
 * blocker. Each frame, Update sets UIExclusive input while the stacks report a layer other than
 * None, then rechecks the screen size. The Set and Remove methods forward to the fullscreen, popup
 * or system stack on stacksManager. A few toggles flip named scene roots on and off.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
    public class WindowManager : MonoBehaviour
    {
        public Camera baseCamera;
        public Canvas baseCanvas;
        public CanvasScaler baseCanvasScaler;
        public WindowStacksManager stacksManager;
        public Control systemContent;
        public Control worldHudContent;
        public Control UIHudContent;
        public Control UIViewContent;

        public InputBlocker inputBlocker;
        public RectTransform tutorialObjectsRoot;

        public InputBlocker systemInputBlocker;

        public TouchImpactControl touchImpactControl;

        public PopupsControls PopupsControls;

        public GameObject debugConsoleInputBlocker;


        /// <summary>
        /// Falls back to baseCamera when no stack holds a window, since stacksManager then returns
        /// null.
        /// </summary>
        public Camera currentCamera { get { Camera cam = stacksManager.currentCamera; return cam != null ? cam : baseCamera; } }
        public bool disableClose { set { stacksManager.disableClose = value; } }
        public Control lastSetControl { get; set; }

        public WindowStacksManager.UILayer currentLayer
        {
            get
            {
                return stacksManager.currentLayer;
            }
        }

        void Start()
        {
            UpdateAspectRatio();
        }

        /// <summary>
        /// Nonzero while the screen is forced to 4:3 or 16:9. WindowStackManager.AddWindow reads it
        /// and skips the blur for every window added while it is nonzero.
        /// </summary>
        public float forceApsctRatio = 0.0f;

        /// <summary>
        /// These start at zero, so the first UpdateAspectRatio call always sees a size change and
        /// applies the scaling.
        /// </summary>
        int _lastScreenWidth = 0;
        int _lastScreenHeight = 0;

        void UpdateAspectRatio()
        {
            float apsctRatio = (float)Screen.width / (float)Screen.height;
            // Reacts only to a size change, so the per-frame call from Update does no scaling work
            // while the screen keeps its size.
            if (_lastScreenWidth != Screen.width || _lastScreenHeight != Screen.height)
            {
                // Narrow screens, such as 6:5 at 1.2, are forced to 4:3 and scale by width.
                if (apsctRatio <= 1.2333333f)
                {
                    forceApsctRatio = 4.0f / 3.0f;
                    baseCanvasScaler.matchWidthOrHeight = 0f;
                    stacksManager.currentCanvasMatch = 0f;
                }
                else if (apsctRatio > 1.8777778f)
                {
                    forceApsctRatio = 16.0f / 9.0f;
                    // Past about 1.878, the match moves toward height by the square root of the
                    // excess over 16:9, capped at 1. A 2:1 screen gives sqrt(0.222), about 0.47,
                    // and a 2.333 screen gives about 0.75.
                    baseCanvasScaler.matchWidthOrHeight = Mathf.Min(1, Mathf.Pow(apsctRatio - 1.7777778f, 0.5f));
                    stacksManager.currentCanvasMatch = baseCanvasScaler.matchWidthOrHeight;
                }
                else
                {
                    // Between the two bounds nothing is forced and the canvases match width.
                    forceApsctRatio = 0f;
                    baseCanvasScaler.matchWidthOrHeight = 0f;
                    stacksManager.currentCanvasMatch = 0f;
                }

                // Every cached CameraAspectRatio gets the forced ratio, where 0 means none.
                foreach (CameraAspectRatio childAp in Bootstrap.instance.GetObjects(Bootstrap.ObjectCacheType.ActiveCameraApsectRatio))
                {
                    childAp.UpdateRatio(forceApsctRatio);
                }
            }
            _lastScreenWidth = Screen.width;
            _lastScreenHeight = Screen.height;
        }

        static WindowManager _instance = null;
        public static WindowManager instance { get { return _instance; } }

        /// <summary>
        /// FindObjectOfType returns null when no WindowManager is in the scene, and the next line
        /// then throws.
        /// </summary>
        public static void Init()
        {
            _instance = FindObjectOfType<WindowManager>();
            _instance.inputBlocker.gameObject.SetActive(false);
        }

        /// <summary>
        /// Clears the stacks through DestroyAll before dropping the instance, after which Update
        /// returns early.
        /// </summary>
        public static void Shutdowm()
        {
            _instance.DestroyAll();
            _instance = null;
        }

        void Update()
        {
            if (_instance == null)
            {
                return;
            }

            InputManager inputManager = Game.instance.inputManager;

            if (stacksManager.currentLayer != WindowStacksManager.UILayer.None)
            {
                // An open window on any stack gives the UI exclusive input.
                inputManager.mode = InputManager.Mode.UIExclusive;
            }
            else
            {
                inputManager.mode = InputManager.Mode.Game;
            }

            UpdateAspectRatio();
        }

        /// <summary>
        /// Walks up from child and returns the worldCamera of the nearest Canvas on it or an
        /// ancestor. Returns null when the chain has no Canvas.
        /// </summary>
        public static Camera FindCamera(Transform child)
        {
            if (child.GetComponent<Canvas>() != null)
            {
                return child.GetComponent<Canvas>().worldCamera;
            }
            if (child.parent == null)
            {
                return null;
            }
            return FindCamera(child.parent);
        }

        /// <summary>
        /// Resolves the element's canvas camera, then asks the stacks which layer owns that camera.
        /// </summary>
        public WindowStacksManager.UILayer GetUILayer(Transform uiElement)
        {
            Camera camera = FindCamera(uiElement);
            return GetUILayer(camera);
        }

        public WindowStacksManager.UILayer GetUILayer(Camera cam)
        {
            return stacksManager.GetCameraLayer(cam);
        }



        /// <summary>
        /// ignoreBlur keeps the blur off for this window, and ignoreUnselect skips clearing the
        /// current game selection. The control becomes lastSetControl.
        /// </summary>
        public void SetFullScreenWindow(Control control, bool ignoreBlur = false, bool ignoreUnselect = false)
        {
            stacksManager.fullscreenStack.AddWindow(control, ignoreBlur);
            if (!ignoreUnselect)
            {
                GameModule.UnselectCurrent();
            }
            
            lastSetControl = control;
        }

        public void SetPopupWindow(Control control, bool ignoreBlur = false, bool ignoreUnselect = false)
        {
            stacksManager.popupStack.AddWindow(control, ignoreBlur);
            if (!ignoreUnselect)
            {
                GameModule.UnselectCurrent();
            }
            
            lastSetControl = control;
        }

        /// <summary>
        /// Works like the popup version but on the system stack, and leaves lastSetControl
        /// unchanged.
        /// </summary>
        public void SetSystemPopupWindow(Control control, bool ignoreBlur = false, bool ignoreUnselect = false)
        {
            stacksManager.systemStack.AddWindow(control, ignoreBlur);
            if (!ignoreUnselect)
            {
                GameModule.UnselectCurrent();
            }
        }

        public void RemoveCurrentFullScreenWindow()
        {
            stacksManager.fullscreenStack.RemoveWindow();
        }

        /// <summary>
        /// Takes the system window off only when control is that stack's top. Otherwise it removes
        /// from the popup stack whatever control was passed, and a pending close animation can make
        /// that the window below the top.
        /// </summary>
        public void RemovePopupWindow(Control control = null)
        {
            if (control != null && stacksManager.systemStack.current == control)
            {
                stacksManager.systemStack.RemoveWindow();
            }
            else
            {
                stacksManager.popupStack.RemoveWindow();
            }
        }

        /// <summary>
        /// Pops popup and fullscreen windows at once without close animations, leaving the system
        /// stack as it is. Also destroys the tutorial objects and unlocks the input blocker.
        /// </summary>
        public void DestroyAll()
        {
            stacksManager.popupStack.RemoveAllWindow();
            stacksManager.fullscreenStack.RemoveAllWindow();

            Utils.DestroyChildren(tutorialObjectsRoot, true);

            instance.inputBlocker.UnLock();
        }

        public void AddWorldHudControl(Control control)
        {
            worldHudContent.AddChild(control);
        }

        public void AddUIHudControl(Control control)
        {
            UIHudContent.AddChild(control);
        }


        /// <summary>
        /// Cached after the first lookup. GameObject.Find only finds active objects, so the cache
        /// lets later calls reactivate the root.
        /// </summary>
        GameObject _ais;


        /// <summary>
        /// Flips the NPC root's active state on each call rather than only disabling it.
        /// </summary>
        public void DisableAIs()
        {
            if (_ais == null)
            {
                _ais = GameObject.Find("NPCsRoot");
            }
            
            _ais.SetActive(!_ais.activeInHierarchy);
        }

        GameObject _envRoot;

        public void DisableEnv()
        {
            if (_envRoot == null)
            {
                _envRoot = GameObject.Find("EnvironmentRoot");
            }
            
            _envRoot.SetActive(!_envRoot.activeInHierarchy);
        }

        /// <summary>
        /// Uses the popup stack's state as the reference and sets the fullscreen stack, the popup
        /// stack and the base canvas to its opposite. The system stack is untouched.
        /// </summary>
        public void DisableUi()
        {
            bool active = stacksManager.popupStack.gameObject.activeInHierarchy;
            stacksManager.fullscreenStack.gameObject.SetActive(!active);
            stacksManager.popupStack.gameObject.SetActive(!active);
            baseCanvas.gameObject.SetActive(!active);
        }

        GameObject _modules;

        /// <summary>
        /// Toggles the modules root the same way as the NPC and environment roots.
        /// </summary>
        public void DisableModules()
        {
            if (_modules == null)
            {
                _modules = GameObject.Find("ModulesRoot");
            }
            
            _modules.SetActive(!_modules.activeInHierarchy);
        }
    }
}
