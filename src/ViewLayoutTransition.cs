using System;

namespace Bellanor
{
    /// <summary>
    /// What ViewManager drives during a layout change when one is set (ViewManager.viewLayoutTransition):
    /// BeginTransition covers the screen, CanFreeze tells that the old views may go, OnFreezeDone
    /// reveals the new layout, and IsIdle ends the change. This plain one has no animation: the
    /// screen is covered at once and revealed at once, so the change waits on nothing.
    /// </summary>
    public class ViewLayoutTransition
    {
        bool _covering;

        /// <summary>
        /// overrideFadeIn tells that a view set with ViewManager.SetOverrideTransitionFadeInView
        /// covers the screen instead.
        /// </summary>
        public virtual void BeginTransition(ViewLayout oldLayout, Type newLayoutType, bool overrideFadeIn)
        {
            _covering = true;
        }

        public virtual void OnLoadingDone()
        {
        }

        public virtual bool CanFreeze()
        {
            return true;
        }

        public virtual void OnFreezeDone(ViewLayout newLayout)
        {
            _covering = false;
        }

        public virtual bool IsIdle()
        {
            return !_covering;
        }

        public virtual void Cancel()
        {
            _covering = false;
        }
    }
}
