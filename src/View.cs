using System;
using UnityEngine;

namespace Bellanor
{
    /// <summary>
    /// A screen part made by ViewManager from the prefab named after its class: ViewCreate for a
    /// standalone view, or a layout field. Life cycle: ViewInit once after it is instantiated,
    /// ViewShow/ViewHide as it is shown or hidden, then ViewShutdown and Dispose before its object
    /// is destroyed. Each step calls the matching OnView* hook and runs at most once in a row.
    /// </summary>
    public class View : MonoBehaviour
    {
        bool _initialized;
        bool _shutdown;

        /// <summary>
        /// Raised by Dispose, before the view's object is destroyed.
        /// </summary>
        public event EventHandler onDispose;

        /// <summary>
        /// Keeps the view's prefab loaded; set by ViewManager for layout views, released by Dispose.
        /// </summary>
        public LoadingReference LoadingReference { get; set; }

        public bool visible { get; private set; }

        /// <summary>
        /// A pooled layout view is kept, inactive, when its layout goes, for a later layout that
        /// has a field of the same type.
        /// </summary>
        public virtual bool poolView
        {
            get { return false; }
        }

        public void ViewInit()
        {
            if (!_initialized)
            {
                _initialized = true;
                OnViewInit();
            }
        }

        public void ViewShow()
        {
            if (!visible)
            {
                visible = true;
                OnViewShow();
            }
        }

        public void ViewHide()
        {
            if (visible)
            {
                visible = false;
                OnViewHide();
            }
        }

        public void ViewShutdown()
        {
            if (!_shutdown)
            {
                _shutdown = true;
                OnViewShutdown();
            }
        }

        /// <summary>
        /// Closes a standalone view: hidden, shut down, disposed and destroyed by ViewManager.
        /// Closing a view that is already shut down does nothing.
        /// </summary>
        public void ViewClose()
        {
            if (!_shutdown && Game.instance != null && Game.instance.views != null)
            {
                Game.instance.views.ViewDispose(this);
            }
        }

        public void Dispose()
        {
            if (onDispose != null)
            {
                onDispose(this, EventArgs.Empty);
            }

            if (LoadingReference != null)
            {
                LoadingReference.Dispose();
                LoadingReference = null;
            }
        }

        protected virtual void OnViewInit()
        {
        }

        protected virtual void OnViewShow()
        {
        }

        protected virtual void OnViewHide()
        {
        }

        protected virtual void OnViewShutdown()
        {
        }
    }
}
