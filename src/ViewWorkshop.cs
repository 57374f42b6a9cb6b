using UnityEngine;

namespace Bellanor
{
    public class ViewWorkshop : View
    {
        public ShopHudControl workshopControlPrefab;
        public RectTransform workshopPanel;

        ShopHudControl workshopControl;

        /// <summary>
        /// Returning true lets this view be pooled and reused instead of rebuilt.
        /// </summary>
        public override bool poolView
        {
            get { return true; }
        }

        public ViewWorkshop()
        {

        }

        protected override void OnViewInit()
        {
            // The HUD is built once at init under workshopPanel and destroyed at shutdown.
            workshopControl = Control.Clone(workshopControlPrefab);
            workshopControl.SetParent(workshopPanel);
        }

        protected override void OnViewShutdown()
        {
            Control.Destroy(workshopControl);
        }

        protected override void OnViewShow()
        {
            
        }

        protected override void OnViewHide()
        {
            
        }


    }
}
