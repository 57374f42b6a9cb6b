/*
 * Asks the player to confirm a gem purchase and reports Confirm or Cancel through the callback
 * given to Init. It works in two modes, chosen by whether cancelButton is assigned. As a popup it
 * is removed through the window manager. Inline, it is only deactivated and can be shown and
 * initialised again. OnDestroy sends Cancel if no result has been recorded yet.
 */
namespace Bellanor
{
    public class ConfirmGemsPurchaseControl : Control
    {
        public enum DialogResult
        {
            Confirm,
            Cancel
        }

        public UnityEngine.UI.Button exitButton;
        public ButtonController cancelButton;
        public ButtonController confirmButton;
        public TMPro.TextMeshProUGUI confirmText;

        private System.Action<DialogResult> callback;

        /// <summary>
        /// Set once a result has gone out through Close or an inline confirm, so that OnDestroy
        /// does not add a second, Cancel, result.
        /// </summary>
        private bool _hasResultBeenSent;

        /// <summary>
        /// Popup mode is inferred from the presence of a cancel button; without one, the exit
        /// button acts as a background click catcher.
        /// </summary>
        public bool isPopup { get { return cancelButton != null; } }

        protected override void Start()
        {
            base.Start();

            confirmButton.text = Game.instance.text.GetText("confirm");

            if (isPopup)
            {
                confirmText.text = Game.instance.text.GetText("gems_purchase_confirm_title");
                cancelButton.text = Game.instance.text.GetText("cancel");

                cancelButton.onClick.AddListener(OnCancelClick);
                exitButton.onClick.AddListener(OnCancelClick);
            }
            else
            {
                exitButton.onClick.AddListener(OnClickCatcher);
            }

            confirmButton.onClick.AddListener(OnConfirmClick);
        }

        protected override void OnEnable()
        {
            base.OnEnable();

            // Runs on every activation, so an inline dialog that is hidden and shown again plays
            // the click each time.
            Game.instance.soundManager.PlaySound(eSoundId.eSFX_GenericClick);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            if (isPopup)
            {
                cancelButton.onClick.RemoveListener(OnCancelClick);
                exitButton.onClick.RemoveListener(OnCancelClick);
            }
            else
            {
                exitButton.onClick.RemoveListener(OnClickCatcher);
            }

            confirmButton.onClick.RemoveListener(OnConfirmClick);

            if (!_hasResultBeenSent && callback != null)
                Utils.Fire(callback, DialogResult.Cancel);

            callback = null;
        }

        public void Init(System.Action<DialogResult> callback)
        {
            this.callback = callback;
            // Resetting the flag lets an inline dialog that was hidden earlier be reused for a new
            // purchase.
            _hasResultBeenSent = false;
        }

        private void OnConfirmClick()
        {
            if (callback != null)
                Utils.Fire(callback, DialogResult.Confirm);

            if (isPopup)
                Close();
            else
            {
                // Inline mode sets the flag here, because Cancel only hides the object and does
                // not go through Close.
                _hasResultBeenSent = true;
                Cancel();
            }
        }

        private void OnCancelClick()
        {
            if (callback != null)
                Utils.Fire(callback, DialogResult.Cancel);

            Close();
        }

        private void OnClickCatcher()
        {
            if (callback != null)
                Utils.Fire(callback, DialogResult.Cancel);

            Cancel();
        }

        /// <summary>
        /// Only deactivates the dialog, so the owner can reactivate it and call Init again.
        /// </summary>
        private void Cancel()
        {
            gameObject.SetActive(false);
            Game.instance.soundManager.PlaySound(eSoundId.eSFX_GenericClick);
        }

        private void Close()
        {
            _hasResultBeenSent = true;

            WindowManager.instance.RemovePopupWindow();
        }

    }
}
