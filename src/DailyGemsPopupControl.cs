/*
 * Shows the daily gem reward amount with an OK button. The optional callback fires once, from
 * OnExit or, if the window goes away another way, from OnDestroy.
 */
namespace Bellanor
{
    public class DailyGemsPopupControl : Control
    {
        public TMPro.TextMeshProUGUI topTitle;
        public TMPro.TextMeshProUGUI description;
        public TMPro.TextMeshProUGUI gems;
        public ButtonController okButton;

        private System.Action _callback;

        protected override void Start()
        {
            base.Start();

            topTitle.text = Game.instance.text.GetText("daily_gems_title");
            description.text = Game.instance.text.GetText("daily_gems_body");

            okButton.text = Game.instance.text.GetText("ok").ToUpper();

            okButton.onClick.AddListener(OnExit);
        }

        public void Init(long gems, System.Action callback = null)
        {
            // A gem count of 1500 is shown as "x" plus Utils.FormatNumber(1500).
            this.gems.text = string.Format("x{0}", Utils.FormatNumber(gems));
            _callback = callback;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            okButton.onClick.RemoveListener(OnExit);

            Utils.Fire(_callback);
            _callback = null;
        }

        private void OnExit()
        {
            // The callback is cleared after firing, so the Fire call in OnDestroy cannot notify
            // the caller a second time.
            Utils.Fire(_callback);
            _callback = null;
            WindowManager.instance.RemovePopupWindow();
        }
    }
}
