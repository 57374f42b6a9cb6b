/*
 * Shows a found chest and lets the player open it now or put it off. Init must be called with the
 * chest before Open is clicked, because OnOpen hands that stored chest to the game before
 * switching state. For a free chest, Start hides the navigation control and OnDestroy shows it
 * again.
 */
namespace Bellanor
{
    public class ChestPopupControl : Control
    {
        public TMPro.TextMeshProUGUI topTitle;

        public ImageLoader chestImage;
        public TMPro.TextMeshProUGUI description;

        public ButtonController openButton;
        public ButtonController laterButton;

        public UnityEngine.UI.Button clickCatcher;

        private InventoryItemProxy _chest;

        protected override void Start()
        {
            base.Start();

            openButton.text = Game.instance.text.GetText("quest_chest_open");
            laterButton.text = Game.instance.text.GetText("quest_chest_later");
            // The later button is greyed out when the user may not close the popup yet; OnExit
            // checks the same flag again.
            laterButton.interactable = Game.instance.user.CanCloseChestPopupWindow;
            topTitle.text = Game.instance.text.GetText("chest_found").ToUpper();

            if (Game.instance.user.FreeChest)
                Game.instance.views.GetLayoutView<ViewNavigation>().GetNavigationControl().gameObject.SetActive(false);

            openButton.onClick.AddListener(OnOpen);
            laterButton.onClick.AddListener(OnExit);
            clickCatcher.onClick.AddListener(OnExit);
        }


        public void Init(InventoryItemProxy chest)
        {
            _chest = chest;
            // The chest image is loaded by the chest's Uid, so Init alone sets what is shown.
            chestImage.LoadAsync(chest.Uid);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            // Each lookup is null-checked here because the navigation view or its control may be
            // gone by the time this window is destroyed.
            if (Game.instance.user.FreeChest)
            {
                var viewNavigation = Game.instance.views.GetLayoutView<ViewNavigation>();

                if (viewNavigation != null)
                {
                    var navigationControl = viewNavigation.GetNavigationControl();

                    if (navigationControl != null)
                        navigationControl.gameObject.SetActive(true);
                }
            }

            openButton.onClick.RemoveListener(OnExit);
        }

        private void OnOpen()
        {
            // The chest is stored on the game first so that StateChest can read it after every
            // window has been destroyed.
            Game.instance.currentChestOpening = _chest;

            WindowManager.instance.DestroyAll();

            Game.instance.gameMachine.TransitionTo<StateChest>();
        }

        private void OnExit()
        {
            // The click catcher has no interactable flag, so this guard is what keeps a background
            // click from closing a popup that must stay open.
            if (!Game.instance.user.CanCloseChestPopupWindow)
                return;

            WindowManager.instance.RemovePopupWindow();
        }
    }
}
