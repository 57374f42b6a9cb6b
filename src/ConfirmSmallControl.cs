namespace Bellanor
{
    /// <summary>
    /// Two-button confirm dialog that sends Confirm or Cancel to its callback. The callback is
    /// cleared after a click, and OnDestroy passes Cancel to whatever callback is still set.
    /// </summary>
    public class ConfirmSmallControl : Control 
    {
        public enum DialogResult
        {
            Confirm,
            Cancel
        }

        public TMPro.TextMeshProUGUI topTitle;
        public ButtonController confirmButton;
        public ButtonController cancelButton;
        
        /// <summary>
        /// Set by the caller before a button is clicked; each handler clears it after firing.
        /// </summary>
        public System.Action<DialogResult> callback { get; set; }


        protected override void Start()
        {
            base.Start();

            confirmButton.text = Game.instance.text.GetText("confirm");
            cancelButton.text = Game.instance.text.GetText("cancel");

            confirmButton.onClick.AddListener(OnConfirm);
            cancelButton.onClick.AddListener(OnCancel);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            confirmButton.onClick.RemoveListener(OnConfirm);
            cancelButton.onClick.RemoveListener(OnCancel);

            // Reports Cancel when the dialog is destroyed, so the caller still gets an answer if
            // the dialog closes without a click.
            Utils.Fire(callback, DialogResult.Cancel);
        }

        private void OnConfirm()
        {
            Utils.Fire(callback, DialogResult.Confirm);
            callback = null;
        }

        private void OnCancel()
        {
            Utils.Fire(callback, DialogResult.Cancel);
            callback = null;
        }

    }
}
