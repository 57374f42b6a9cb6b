/*
 * Builds and shows an error popup with two buttons, then reports which one closed it. ShowDialog
 * clones the prefab, fills in the text and places it in the normal or system popup slot. OnDestroy
 * passes result to onClose, which is true only after the report button.
 */
namespace Bellanor
{
    public class ErrorPopupControl : Control
    {
        public TMPro.TextMeshProUGUI topTitle;
        public UnityEngine.UI.Image contextImage;
        public UnityEngine.UI.Image contextShadow;
        public TMPro.TextMeshProUGUI description;
        public ButtonController okButton;
        public ButtonController reportButton;

        private System.Action<bool> _onClose;

        /// <summary>
        /// Defaults to false, so a popup destroyed without a click reports false.
        /// </summary>
        public bool result { get; private set; }

        public static ErrorPopupControl ShowDialog(string description, System.Action<bool> onClose = null, bool systemPopup = false)
        {
            var popup = Control.Clone(WindowManager.instance.PopupsControls.ErrorPopupControl);
            popup.description.text = description;
            popup._onClose = onClose;
            // When game data is null, fixed English labels are used instead of text-table lookups.
            if (Game.instance.data == null)
            {
                popup.okButton.text = "Ok";
                popup.reportButton.text = "Cancel";
            }
            else
            {
                popup.okButton.text = Game.instance.text.GetText("assert_button_quit");
                popup.reportButton.text = Game.instance.text.GetText("assert_button_report");
            }

            if (systemPopup)
                WindowManager.instance.SetSystemPopupWindow(popup);
            else
                WindowManager.instance.SetPopupWindow(popup);

            return popup;
        }

        protected override void Start()
        {
            base.Start();
            result = false;
            okButton.onClick.AddListener(TriggerOk);
            reportButton.onClick.AddListener(TriggerReport);
        }

        protected override void OnDestroy()
        {
            // The close callback runs before base.OnDestroy and is cleared so it fires only once.
            if (_onClose != null) _onClose(result);
            _onClose = null;
            okButton.onClick.RemoveListener(TriggerOk);
            reportButton.onClick.RemoveListener(TriggerReport);
            base.OnDestroy();
        }

        private void TriggerOk()
        {
            result = false;
            WindowManager.instance.RemovePopupWindow(this);
        }

        private void TriggerReport()
        {
            // The report button is the only path that sets result to true.
            result = true;
            WindowManager.instance.RemovePopupWindow(this);
        }
    }
}
