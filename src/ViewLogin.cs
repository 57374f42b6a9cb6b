/*
 * Builds the login control under the window manager's system content on init and shows the build
 * version, adding " (dev)" on dev builds. It exposes setters for the status text and progress
 * slider, which assume the login control exists, so they are only valid between init and shutdown.
 * Dev and start option controls are cloned on demand and returned to the caller.
 */
using UnityEngine.UI;

namespace Bellanor
{
    public class ViewLogin: View 
    {
        public ControlLogin ControlLoginPrefab;
        public ControlDevOptions ControlDevOptionsPrefab;
        public ControlStartOptions StartOptionsPrefab;

        private ControlLogin _controlLogin;

        protected override void OnViewInit()
        {
            _controlLogin = Control.Clone(ControlLoginPrefab,false);
            _controlLogin.SetParent(WindowManager.instance.systemContent);
            _controlLogin.versionText.text = Bootstrap.instance.buildSettings.GetVersion();
            if( Bootstrap.instance.buildSettings.IsDevVersion())
            {
                _controlLogin.versionText.text += " (dev)";
            }
            Reset();
        }

        /// <summary>
        /// Hides the slider and clears both its value and the status text; init calls this once.
        /// </summary>
        public void Reset()
        {
            _controlLogin.statusSlider.gameObject.SetActive(false);
            _controlLogin.statusSlider.value = 0f;
            _controlLogin.statusText.text = string.Empty;
        }

        protected override void OnViewShutdown()
        {
            if (_controlLogin != null)
            {
                Control.Destroy(_controlLogin);
                _controlLogin = null;
            }

            // Ends the loading analytics on every shutdown, whether or not the login control
            // existed.
            Analytics.EndLoading(); //error or login success
        }

        /// <summary>
        /// Each call clones a new control parented to system content; this view keeps no reference
        /// to it.
        /// </summary>
        public ControlDevOptions ShowControlDevOptions()
        {
            ControlDevOptions cdo = Control.Clone(ControlDevOptionsPrefab,false);
            cdo.SetParent(WindowManager.instance.systemContent);
            return cdo;
        }

        public ControlStartOptions ShowStartOptions()
        {
            ControlStartOptions cso = Control.Clone(StartOptionsPrefab,false);
            cso.SetParent(WindowManager.instance.systemContent);
            return cso;
        }

        public void SetStatusText(string text)
        {
            _controlLogin.statusText.text = text;
        }

        public void SetSliderValue( float value )
        {
            _controlLogin.statusSlider.value = value;
        }

        public void EnableSlider( bool enable )
        {
            _controlLogin.statusSlider.gameObject.SetActive(enable);
        }
    }
}
