/*
 * Builds a hero picker from prefabs: the cards list frame, a banner inside it, and a
 * HeroCardsControl in its cards panel, with a back-reference so the cards read this control's
 * mode, restriction, exclusions and quest data. A card selection is passed on through
 * onHeroSelected. Start raises the HUD's shortMenu counter and OnDestroy lowers it again, and both
 * exit buttons close the ViewHeroes view.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Bellanor
{
    public class HeroControl : Control
    {
        /// <summary>
        /// Inspector cards keep the given mode, while a valid heroRestriction always produces a
        /// Selector card.
        /// </summary>
        public enum Mode { Inspector, Selector };
        public Mode mode { get; set; }
        /// <summary>
        /// A uid that limits the list to that single hero when it exists in the game's customer
        /// data.
        /// </summary>
        public string heroRestriction { get; set; }

        public CardsListShortControl cardsListPrefab;

        private CardsListShortControl cardsList;

        public HeroCardsControl heroCardsPrefab;
        public HeroBannerControl heroBannerPrefab;

        public HeroCardsControl heroCards { get; set; }

        private HeroBannerControl heroBannerControl;

        /// <summary>
        /// Uids to leave out of the list; null is treated as empty.
        /// </summary>
        public List<string> excludedHeroes { get; set; }

        public QuestData questData { get; set; }

        public System.Action<HeroCardControl.CardInfo> onHeroSelected;

        protected override void Start()
        {
            base.Start();

            cardsList = Clone(cardsListPrefab, false);
            cardsList.SetParent(this);

            cardsList.backgroundExitButton.onClick.AddListener(OnCloseClick);
            cardsList.exitButton.onClick.AddListener(OnCloseClick);

            heroBannerControl = Clone(heroBannerPrefab, false);
            heroBannerControl.SetParent(cardsList);

            heroCards = Clone<HeroCardsControl>(heroCardsPrefab, false);
            heroCards.SetParent(cardsList.cardsPanel);
            // Assigned right after cloning so the cards control can read this control's settings
            // when its own Start builds the list.
            heroCards.heroControl = this;

            heroCards.onHeroCardSelected += OnHeroSelected;

            // Paired with the decrement in OnDestroy, so each open picker counts once toward
            // shortMenu.
            Game.instance.playerHud.shortMenu++;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            // Closes the ViewHeroes view if one is open when this control is destroyed.
            View view = Game.instance.views.GetView<ViewHeroes>();

            if (view != null)
            {
                view.ViewClose();
            }

            cardsList.backgroundExitButton.onClick.RemoveListener(OnCloseClick);
            cardsList.exitButton.onClick.RemoveListener(OnCloseClick);

            heroCards.onHeroCardSelected -= OnHeroSelected;

            Game.instance.playerHud.shortMenu--;
        }

        private void OnCloseClick()
        {
            Game.instance.views.GetView<ViewHeroes>().ViewClose();
        }

        private void OnHeroSelected(HeroCardControl.CardInfo cardInfo)
        {
            Utils.Fire(onHeroSelected, cardInfo);
        }
    }
}
