/*
 * Adds a player HUD control to the window manager's HUD on init, turns it on and off on show and
 * hide, and destroys it on shutdown.
 */
using UnityEngine.UI;

namespace Bellanor
{
    public class ViewTopPanel : View
    {
        public PlayerHudControl playerInfoPrefab;
        private PlayerHudControl playerInfoControl;

        protected override void OnViewInit()
        {
            playerInfoControl = Control.Clone(playerInfoPrefab, false);

            WindowManager.instance.AddUIHudControl(playerInfoControl);
        }

        protected override void OnViewShow()
        {
            playerInfoControl.gameObject.SetActive(true);
        }

        protected override void OnViewShutdown()
        {
            Control.Destroy(playerInfoControl);
        }

        protected override void OnViewHide()
        {
            playerInfoControl.gameObject.SetActive( false );
        }
    }
}
