/*
 * Places a tavern HUD control inside contentPanel on init and destroys it on shutdown. Show and
 * hide do nothing, so the HUD lives as long as the view.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
    public class ViewTavernHud : View
    {
        public TavernHudControl tavernHudControlPrefab;
        public RectTransform contentPanel;
        private TavernHudControl tavernControl;

        protected override void OnViewInit()
        {
            tavernControl = Control.Clone(tavernHudControlPrefab, false);
            tavernControl.SetParent(contentPanel);
        }

        protected override void OnViewShutdown()
        {
            Control.Destroy( tavernControl );
        }

        protected override void OnViewShow()
        {
            
        }

        protected override void OnViewHide()
        {
            
        }
    }
}
