/*
 * Informational popup about fragments, with localized texts and an OK button that removes it.
 */
namespace Bellanor
{
    public class FragmentPopupControl : Control
    {
        public TMPro.TextMeshPro topTitle;
        public TMPro.TextMeshPro description;
        public ButtonController okButton;

        public UnityEngine.ParticleSystem fx;

        protected override void Start()
        {
            base.Start();

            topTitle.text = Game.instance.text.GetText("fragment_popup_title").ToUpper();
            description.text = Game.instance.text.GetText("fragment_popup_description");

            okButton.text = Game.instance.text.GetText("ok").ToUpper();
            okButton.onClick.AddListener(OnExit);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            okButton.onClick.RemoveListener(OnExit);
        }

        private void OnExit()
        {
            WindowManager.instance.RemovePopupWindow();
        }
    }
}
