/*
 * Hosts the achievements screen. Start clones a short list shell, wires both of its exit buttons
 * to close ViewAchievements, then clones the achievement cards into the shell's cards panel and
 * relays their selection outward.
 */
using Opencoding.UI;
using System;
using UnityEngine;

namespace Bellanor
{
	public class AchievementsControl : Control
	{
		public CardsListShortControl cardsListPrefab;
		private CardsListShortControl cardsList;
		public AchievementCardsControl achievementCardsPrefab;
		private AchievementCardsControl achievementCards;
		public Action<object> onAchievementCardSelected;

		protected override void Start()
		{
			base.Start();

			// Instantiate and add CardsListShortControl with exit buttons
			cardsList = Clone<CardsListShortControl>(cardsListPrefab, false);
			cardsList.SetParent(this);

			cardsList.exitButton.onClick.AddListener(OnCloseClick);
			cardsList.backgroundExitButton.onClick.AddListener(OnCloseClick);

			achievementCards = Clone<AchievementCardsControl>(achievementCardsPrefab, false);
			achievementCards.SetParent(cardsList.cardsPanel);
			achievementCards.onAchievementCardSelected += OnAchievementCardSelected;
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();

			// Destruction also closes the view if it is still registered, then unhooks the
			// listeners Start added.
			var aView = Game.instance.views.GetView<ViewAchievements>();

			if (aView != null)
				aView.ViewClose();

			cardsList.backgroundExitButton.onClick.RemoveListener(OnCloseClick);
			cardsList.exitButton.onClick.RemoveListener(OnCloseClick);
			achievementCards.onAchievementCardSelected -= OnAchievementCardSelected;
		}

		private void OnCloseClick()
		{
			Game.instance.views.GetView<ViewAchievements>().ViewClose();
		}

		/// <summary>
		/// Passes the selected card data through unchanged to this control's own listeners.
		/// </summary>
		private void OnAchievementCardSelected(object data)
		{
			if (onAchievementCardSelected != null)
				Utils.Fire(onAchievementCardSelected, data);
		}
	}
}
