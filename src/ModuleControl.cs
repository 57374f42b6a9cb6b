/*
 * Assembles the module menu by cloning a card list frame and placing a banner, the module cards
 * and the filter bar inside it. A filter change calls back into moduleCards.RefreshItems, and a
 * card selection is relayed outward through onModuleCardSelected. Start raises playerHud.shortMenu
 * and OnDestroy lowers it, so the two stay paired. Both exit buttons close the ViewModules view.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using Bellanor.BitFab.Requests;
using Bellanor.BitFab.Responses;
using Bellanor.BitFab.Networking;

namespace Bellanor
{
	public class ModuleControl : Control
	{
		public CardsListHalfControl cardsListPrefab;
		CardsListHalfControl cardsList;
		
		public ModuleCardsControl moduleCardsPrefab;
		public ModuleCardsControl moduleCards { get; set; }
		public ModuleFiltersControl moduleFiltersPrefab;
		public ModuleFiltersControl moduleFilters { get; set; }
		public ModuleBannerControl bannerPrefab;
		ModuleBannerControl bannerControl;

		public System.Action<object> onModuleCardSelected;
		
		#region Unity events
		
		protected override void Start()
		{
			base.Start();
			
			cardsList = Clone(cardsListPrefab, false);
			cardsList.SetParent(this);
			cardsList.backgroundExitButton.onClick.AddListener(OnCloseClick);
			cardsList.exitButton.onClick.AddListener(OnCloseClick);

			bannerControl = Clone(bannerPrefab, false);
			bannerControl.SetParent(cardsList);
			bannerControl.moduleControl = this;

			moduleCards = Clone(moduleCardsPrefab, false);
			moduleCards.SetParent(cardsList.cardsPanel);
			moduleCards.onModuleCardSelected += OnModuleCardSelected;
			// Must be set for ModuleCardsControl to read the current filter when it refreshes.
			moduleCards.moduleControl = this;
			
			moduleFilters = Clone(moduleFiltersPrefab, false);
			moduleFilters.SetParent(cardsList.contextPanel);
			// Each filter change rebuilds the card list.
			moduleFilters.RefreshCallback += OnRefreshCallback;

			// Balanced by the decrement in OnDestroy.
			Game.instance.playerHud.shortMenu++;
		}
		
		protected override void OnDestroy()
		{
			base.OnDestroy();
			
			// Close ViewModules when this is dismissed
			var viewModules = Game.instance.views.GetView<ViewModules>();
			// GetView can return null here, so the close call is guarded.
			if (viewModules != null)
				viewModules.ViewClose();
			
			cardsList.backgroundExitButton.onClick.RemoveListener(OnCloseClick);
			cardsList.exitButton.onClick.RemoveListener(OnCloseClick);
			moduleCards.onModuleCardSelected -= OnModuleCardSelected;

			Game.instance.playerHud.shortMenu--;
		}
		
		void OnCloseClick()
		{
			Game.instance.views.GetView<ViewModules>().ViewClose();
		}
		
		/// <summary>
		/// Relays the selected card data unchanged to listeners of this control.
		/// </summary>
		void OnModuleCardSelected(object iiCardData)
		{
			Utils.Fire(onModuleCardSelected, iiCardData);
		}
		
		void OnRefreshCallback()
		{
			moduleCards.RefreshItems();
		}
		
		#endregion
	}
}
