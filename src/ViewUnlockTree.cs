using UnityEngine;

namespace Bellanor
{
    public class ViewUnlockTree : View
    {
        public UnlockTreeControl unlockTreePrefab;
        UnlockTreeControl unlockTreeControl;

        public ViewUnlockTree()
        {

        }

        protected override void OnViewInit()
        {
            // The tree fills the whole screen through WindowManager, and shutdown removes whatever
            // full-screen window is current.
            unlockTreeControl = Control.Clone(unlockTreePrefab);
            WindowManager.instance.SetFullScreenWindow(unlockTreeControl);
        }

        protected override void OnViewShutdown()
        {
            WindowManager.instance.RemoveCurrentFullScreenWindow();
        }

        protected override void OnViewShow()
        {

        }

        protected override void OnViewHide()
        {

        }
    }
}
