/*
 * Builds the improvement window from two prefabs: a short cards list parented to this control, and
 * the improvement cards placed inside that list's cards panel. Both exit buttons close the
 * ViewImprovement, and card selections are passed on through onImprovementCardSelected. OnDestroy
 * closes the view if one is still open and removes these subscriptions.
 */
using UnityEngine;

using Opencoding.Ui;
using UnityEngine.UI;

namespace Bellanor
{
	public class ImprovementControl : Control 
	{
		public CardsListShortControl cardsListPrefab;
		CardsListShortControl cardsList{get;set;}

		public ImprovementCardsControl improvementCardsPrefab;
		ImprovementCardsControl improvementCards{get;set;}

		public System.Action<ImprovementData> onImprovementCardSelected;

		protected override void Start ()
		{
			base.Start ();

			cardsList = Control.Clone(cardsListPrefab);
			cardsList.SetParent(this);
			cardsList.backgroundExitButton.onClick.AddListener(OnClose);
			cardsList.exitButton.onClick.AddListener(OnClose);


			improvementCards = Control.Clone(improvementCardsPrefab);
			improvementCards.onImprovementCardSelected += onImprovementCardControl;
			improvementCards.SetParent(cardsList.cardsPanel);
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();

			// The view is closed only when the lookup finds one, so destruction after the view is
			// gone skips that step.
			ViewImprovement viewImprovement = Game.instance.views.GetView<ViewImprovement>();
			if(viewImprovement != null)
				viewImprovement.ViewClose();

			cardsList.backgroundExitButton.onClick.RemoveListener(OnClose);
			cardsList.exitButton.onClick.RemoveListener(OnClose);

			improvementCards.onImprovementCardSelected -= onImprovementCardControl;
			
		}

		void OnClose()
		{
			ViewImprovement viewImprovement = Game.instance.views.GetView<ViewImprovement>();
			viewImprovement.ViewClose();
		}

		/// <summary>
		/// Relays a selection from the cards control and does nothing when no one has subscribed.
		/// </summary>
		void onImprovementCardControl(ImprovementData improvementData)
		{
			if(onImprovementCardSelected != null)
				Utils.Fire(onImprovementCardSelected, improvementData);
		}

	}
}
