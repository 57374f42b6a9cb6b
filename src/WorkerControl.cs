/*
 * Assembles the workers screen from prefabs: a card list frame, a banner header and the worker
 * cards panel, each cloned and parented in Start. Both close buttons close the ViewWorkers view.
 * Card selections are re-fired through onWorkerSelected. The HUD's shortMenu counter is raised in
 * Start and lowered in OnDestroy, so the two must stay paired.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
    public class WorkerControl : Control
    {
		public CardsListShortControl cardsListPrefab;
		CardsListShortControl cardsList;
		public WorkerBannerControl workerBannerPrefab;
		WorkerBannerControl workerBannerControl;
		public WorkerCardsControl workerCardsPrefab;

		public Action< object > onWorkerSelected;

		public Material normalMat;
		public Material positiveMat;
		public Material negativeMat;

		public WorkerCardsControl workerCards
		{
			get; set;
		}
		
		// Life cycle

		protected override void Awake()
		{
			base.Awake();
		}

		protected override void Start()
		{
			base.Start();

			//adding the background
            cardsList = Clone< CardsListShortControl >(cardsListPrefab, false);
            // The banner and the cards are parented inside this frame, so it must be created
            // first.
            cardsList.SetParent(this);
			cardsList.backgroundExitButton.onClick.AddListener(OnCloseClick);
			cardsList.exitButton.onClick.AddListener(OnCloseClick);

			//header
			workerBannerControl = Clone< WorkerBannerControl >(workerBannerPrefab, false);
			workerBannerControl.SetParent(cardsList);

			//the main content
			workerCards = Clone< WorkerCardsControl >(workerCardsPrefab, false);
			workerCards.SetParent(cardsList.cardsPanel);	
			// Selection is relayed so that owners only need to subscribe to this control.
			workerCards.onWorkerCardSelected += OnWorkerSelected;

			//hud
			Game.instance.playerHud.shortMenu++;
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();

			// Destroying this control also closes the ViewWorkers view if it is still open.
			var view = Game.instance.views.GetView<ViewWorkers>();
			if (view != null)
			{
				view.ViewClose();
			}

			workerCards.onWorkerCardSelected -= OnWorkerSelected;
			cardsList.exitButton.onClick.RemoveListener(OnCloseClick);
			cardsList.backgroundExitButton.onClick.RemoveListener(OnCloseClick);

			//hud
			Game.instance.playerHud.shortMenu--;
		}

		private void OnWorkerSelected(object worker)
		{
			// Fires with the object selected in the list, which may be a worker or null.
			Utils.Fire(onWorkerSelected, worker);
		}

		private void OnCloseClick()
		{
			Game.instance.views.GetView<ViewWorkers>().ViewClose();
		}
	}
}
