/*
 * Coordinates the fullscreen, popup and system window stacks, ranked from lowest to highest. The
 * top layer, its camera and the blur depth are each resolved by checking system, then popup, then
 * fullscreen for a current window. Every push and pop on any of the three stacks moves the shared
 * blur camera to currentBlurDepth, so the blur sits just under the highest stack whose window
 * wants it. The write-only properties fan a setting out to all three stacks.
 */
using UnityEngine;

namespace Bellanor
{
    public class WindowStacksManager : MonoBehaviour
    {
        /// <summary>
        /// None means no window is open, and Invalid is returned for a null camera. The remaining
        /// values count up from 1 in stack priority.
        /// </summary>
        public enum UILayer
        {
            Invalid = 0,
            None = 1,
            Fullscreen,
            Popup,
            System
        }

        public WindowStackManager fullscreenStack;
        public WindowStackManager popupStack;
        public WindowStackManager systemStack;

        public CameraBlur cameraBlur;

        void Start()
        {
            fullscreenStack.stack.onPop += UpdateBlurDepth;
            fullscreenStack.stack.onPush += UpdateBlurDepth;

            popupStack.stack.onPop += UpdateBlurDepth;
            popupStack.stack.onPush += UpdateBlurDepth;

            systemStack.stack.onPop += UpdateBlurDepth;
            systemStack.stack.onPush += UpdateBlurDepth;
        }

        void OnDestroy()
        {
            fullscreenStack.stack.onPop -= UpdateBlurDepth;
            fullscreenStack.stack.onPush -= UpdateBlurDepth;

            popupStack.stack.onPop -= UpdateBlurDepth;
            popupStack.stack.onPush -= UpdateBlurDepth;

            systemStack.stack.onPop -= UpdateBlurDepth;
            systemStack.stack.onPush -= UpdateBlurDepth;
        }

        void UpdateBlurDepth()
        {
            cameraBlur.camera.depth = currentBlurDepth;
        }

        public UILayer currentLayer
        {
            get
            {
                if (systemStack.current != null)
                {
                    return UILayer.System;
                }
                if (popupStack.current != null)
                {
                    return UILayer.Popup;
                }
                if (fullscreenStack.current != null)
                {
                    return UILayer.Fullscreen;
                }
                return UILayer.None;
            }
        }

        public Camera currentCamera
        {
            get
            {
                if (systemStack.current != null)
                {
                    return systemStack.baseCamera;
                }

                if (popupStack.current != null)
                {
                    return popupStack.baseCamera;
                }

                if (fullscreenStack.current != null)
                {
                    return fullscreenStack.baseCamera;
                }

                return null;
            }
        }

        /// <summary>
        /// Uses the same priority as currentCamera but gives the canvas worldCamera rather than the
        /// stack's baseCamera.
        /// </summary>
        Camera currentWorldCamera
        {
            get
            {
                if (systemStack.current != null)
                {
                    return systemStack.baseCanvas.worldCamera;
                }

                if (popupStack.current != null)
                {
                    return popupStack.baseCanvas.worldCamera;
                }

                if (fullscreenStack.current != null)
                {
                    return fullscreenStack.baseCanvas.worldCamera;
                }

                return null;
            }
        }

        /// <summary>
        /// Zero from a stack means one of its windows skipped the blur, so the next stack down is
        /// used, one level only. For example, a system stack holding a skipped-blur window gives 0,
        /// so a popup camera at depth 5 puts the blur at 4. The fallback reads the lower stack's
        /// camera depth even when that stack is empty, and with no window open the depth is 0.
        /// </summary>
        public float currentBlurDepth
        {
            get
            {
                UILayer layer = currentLayer;
                switch (layer)
                {
                    case UILayer.System:
                        float depth = systemStack.currentDepth;
                        return depth == 0 ? popupStack.currentDepth : depth;
                    case UILayer.Popup:
                        float depth2 = popupStack.currentDepth;
                        return depth2 == 0 ? fullscreenStack.currentDepth : depth2;
                    case UILayer.Fullscreen:
                        return fullscreenStack.currentDepth;
                }
                return 0;
            }
        }

        /// <summary>
        /// Compares against each stack's canvas worldCamera in priority order. The null check comes
        /// last, so a null camera matches a stack whose canvas has no worldCamera before it can
        /// give Invalid. Any other camera gives None.
        /// </summary>
        public UILayer GetCameraLayer(Camera worldCam)
        {
            if (worldCam == systemStack.baseCanvas.worldCamera)
            {
                return UILayer.System;
            }
            if (worldCam == popupStack.baseCanvas.worldCamera)
            {
                return UILayer.Popup;
            }
            if (worldCam == fullscreenStack.baseCanvas.worldCamera)
            {
                return UILayer.Fullscreen;
            }
            if (worldCam == null)
            {
                return UILayer.Invalid;
            }
            return UILayer.None;
        }

        public bool disableClose { set { fullscreenStack.disableClose = value; popupStack.disableClose = value; systemStack.disableClose = value; } }
        /// <summary>
        /// True shows every stack's click catcher. A finished close animation still hides its own
        /// stack's catcher.
        /// </summary>
        public bool disableClick { set { fullscreenStack.clickCatcher.gameObject.SetActive(value); popupStack.clickCatcher.gameObject.SetActive(value); systemStack.clickCatcher.gameObject.SetActive(value); } }

        /// <summary>
        /// Written by WindowManager when the screen size changes.
        /// </summary>
        public float currentCanvasMatch
        {
            set
            {
                fullscreenStack.baseCanvasScaler.matchWidthOrHeight = value;
                popupStack.baseCanvasScaler.matchWidthOrHeight = value;
                systemStack.baseCanvasScaler.matchWidthOrHeight = value;
            }
        }
    }
}
