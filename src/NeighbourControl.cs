/*
 * Builds the neighbours screen from three prefabs: a card list frame, a banner inside it, and the
 * neighbour cards inside the list's card panel. It handles card selection and closes
 * ViewNeighbours. An empty slot opens an invite prompt if the user can join a city. A member card
 * opens ViewDetail for that member.
 */
namespace Bellanor
{
    public class NeighbourControl : Control
    {
        public CardsListShortControl cardsListPrefab;
        private CardsListShortControl cardsList;
        public NeighbourBannerControl neighbourBannerPrefab;
        private NeighbourBannerControl neighbourBannerControl;
        public NeighbourCardsControl neighbourCardsPrefab;
        private NeighbourCardsControl neighbourCards;

        protected override void Start()
        {
            base.Start();

            cardsList = Clone(cardsListPrefab);
            cardsList.SetParent(this);
            cardsList.backgroundExitButton.onClick.AddListener(OnCloseClick);
            cardsList.exitButton.onClick.AddListener(OnCloseClick);

            neighbourBannerControl = Clone(neighbourBannerPrefab);
            neighbourBannerControl.SetParent(cardsList);

            neighbourCards = Clone(neighbourCardsPrefab);
            neighbourCards.SetParent(cardsList.cardsPanel);
            neighbourCards.onNeighbourCardSelected += OnNeighbourCardSelected;

            // The HUD shortMenu counter goes up here and comes down by one in OnDestroy, so each
            // open screen is counted once.
            Game.instance.playerHud.shortMenu++;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            var view = Game.instance.views.GetView<ViewNeighbours>();

            // The view is null-checked here because it may already be gone during destruction;
            // OnCloseClick does not check.
            if (view != null)
                view.ViewClose();

            cardsList.backgroundExitButton.onClick.RemoveListener(OnCloseClick);
            cardsList.exitButton.onClick.RemoveListener(OnCloseClick);

            neighbourCards.onNeighbourCardSelected -= OnNeighbourCardSelected;

            Game.instance.playerHud.shortMenu--;
        }

        private void OnCloseClick()
        {
            Game.instance.views.GetView<ViewNeighbours>().ViewClose();
        }

        private void OnNeighbourCardSelected(object data)
        {
            // Null arrives when the selection is cleared and is ignored.
            if (data != null)
            {
                var cardInfo = (NeighbourCardControl.CardInfo)data;

                // A card with no member is an empty slot, so clicking it starts an invite instead
                // of opening details.
                if (cardInfo.cityMember == null)
                {
                    if (Game.instance.user.CanJoinCity())
                    {
                        var popup = PopupUtils.TextInputPopupShow(
                            Game.instance.text.GetText("invite_a_friend"),
                            Game.instance.text.GetText("invite_ask_friend_name"),
                            Game.instance.text.GetText("invite_need_id"),
                            Game.instance.text.GetText("invite"),
                            26,
                            UnityEngine.UI.InputField.CharacterValidation.None);

                        // The typed name is lowercased before it is sent with the InviteCityMember
                        // command.
                        popup.positiveButton.onClick.AddListener(() => Game.instance.ServerSend(new object[] { "command", "InviteCityMember", "memberName", popup.inputField.text.ToLower() } ));

                    }
                    else
                    {
                        Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("cannot_invite_warning"), InfoPanel.MessageType.Error);
                    }
                }
                else
                {
                    // Member cards open the detail view with that member set as its shopkeeper
                    // before it is shown.
                    var viewDetailControl = Game.instance.views.ViewCreate<ViewDetail>();
                    viewDetailControl.shopkeeper = ((NeighbourCardControl.CardInfo)data).cityMember;
                    viewDetailControl.ViewShow();
                }
            }
        }
    }
}
