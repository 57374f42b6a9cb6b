/*
 * Hosts the inventory and craft panel. Initialize clones the card list, banner, cards and filters
 * controls from their prefabs once and wires them together, and Shutdown closes the view and
 * resets the per-showing state. Callers set mode, hero, visitor and itemRestriction, which the
 * child controls read back, and Refresh pushes them to the banner and filters and then rebuilds
 * the cards. Filter changes call the cards' RefreshItems, and card selection bubbles out through
 * onInventoryItemCardSelected.
 */
using UnityEngine;
using System;

namespace Bellanor
{
#region GAMEDESIGN: Inventory and Craft UI

	public class InventoryControl : Control
	{
		public CardsListControl cardsListPrefab;
		private CardsListControl cardsList;
		public InventoryBannerControl inventoryBannerPrefab;
		private InventoryBannerControl inventoryBannerControl;
		public InventoryCardsControl inventoryCardsPrefab;
		public InventoryFiltersControl inventoryFiltersPrefab;

		public Action<object> onInventoryItemCardSelected;

		public enum Mode { Craft, Inventory, Quest, QuestTrade, TradeOffer, TradeRequest, Visitor, Trade, Fusion, Blueprint, Repair };
		public Mode mode { get; set; }
		public Customer hero { get; set; }
		public Visitor visitor { get; set; }
        public string itemRestriction { get; set; }

		public InventoryCardsControl inventoryCards { get; set; }
		public InventoryFiltersControl inventoryFilters { get; set; }

		protected override void Awake()
		{
			base.Awake();

			// Until a caller sets another mode, the panel behaves as the crafting view.
			mode = Mode.Craft;
		}

		protected override void Initialize()
		{
			if (cardsList == null)
			{
				cardsList = Clone<CardsListControl>(cardsListPrefab);
				cardsList.SetParent(this);
				cardsList.backgroundExitButton.onClick.AddListener(OnCloseClick);
				cardsList.exitButton.onClick.AddListener(OnCloseClick);
			}

			if (inventoryBannerControl == null)
			{
				inventoryBannerControl = Clone<InventoryBannerControl>(inventoryBannerPrefab);
				inventoryBannerControl.SetParent(cardsList);
			}
			// Set on every Initialize, so a reused banner picks up the current mode.
			inventoryBannerControl.mode = mode;

			if (inventoryCards == null)
			{
				inventoryCards = Clone<InventoryCardsControl>(inventoryCardsPrefab);
				inventoryCards.SetParent(cardsList.cardsPanel);
				// Must be assigned before any refresh, because the cards read mode, filters and
				// restriction through this reference.
				inventoryCards.inventoryControl = this;
				inventoryCards.onInventoryItemCardSelected += OnInventoryItemCardSelected;
			}

			if (inventoryFilters == null)
			{
				inventoryFilters = Clone<InventoryFiltersControl>(inventoryFiltersPrefab);
				inventoryFilters.SetParent(cardsList.contextPanel);
				inventoryFilters.RefreshCallback += OnRefreshCallback;
				// Runs only when the filters are first created; later Initialize calls do not
				// refresh here.
				Refresh();
				inventoryCards.listView.UpdateList();
			}
			// Added on each Initialize and removed in Shutdown, so the two must stay paired.
			Game.instance.user.Inventory.onChildChange += Inventory_onChildChange;
			inventoryCards.Init();

			if (Game.instance.playerHud != null)
			{
				// shortMenu works as a counter: raised here and lowered in Shutdown.
				++Game.instance.playerHud.shortMenu;
			}
		}

		protected override void Shutdown()
		{
			View closeView = Game.instance.views.GetView<ViewInventory>();
			if (closeView != null) closeView.ViewClose();

			Game.instance.user.Inventory.onChildChange -= Inventory_onChildChange;
			hero = null;
			visitor = null;
            itemRestriction = string.Empty;

			inventoryCards.listView.DeleteAll();
			// Removes the trade-event listener and clears the cached trade data and detailsArray.
			inventoryCards.Clear();

			if (Game.instance.playerHud != null)
			{
				--Game.instance.playerHud.shortMenu;
				//if inventory was in visitor mode, also deactivate the player zen energy bar
				if (mode == Mode.Visitor)
				{
					// Undoes the energy-bar flag that Refresh sets for Visitor mode. mode has not
					// been reset at this point.
					Game.instance.playerHud.forceShowEnergy = false;
				}
			}
		}

		bool willRefreshFilters;

		/// <summary>
		/// While the panel is shown, filter refresh is put off until the next OnEnable; while
		/// hidden it runs at once.
		/// </summary>
		void Inventory_onChildChange(object sender, CallbackArg e)
		{
			if (!gameObject.activeInHierarchy)
			{
				inventoryFilters.RefreshFilters();
			}
			else
			{
				willRefreshFilters = true;
			}
		}

		/// <summary>
		/// A refresh that was put off runs once on re-enable, and the flag is cleared afterwards.
		/// </summary>
		void OnEnable()
		{
			if (willRefreshFilters)
			{
				inventoryFilters.RefreshFilters();
				willRefreshFilters = false;
			}
		}

		private void OnCloseClick()
		{
			View closeView = Game.instance.views.GetView<ViewInventory>();
			if (closeView != null) closeView.ViewClose();
		}

		void OnInventoryItemCardSelected(object iiCardData)
		{
			if (onInventoryItemCardSelected != null) onInventoryItemCardSelected.Fire(iiCardData);
		}

		void OnRefreshCallback()
		{
			// Connects the filter's refresh callback to a rebuild of the cards.
			inventoryCards.RefreshItems();
		}

		public void Refresh()
		{
			inventoryBannerControl.mode = mode;
			inventoryFilters.mode = mode;
			inventoryFilters.visitor = visitor;
			inventoryFilters.restriction = itemRestriction;
			// Filters are refreshed before the cards, because RefreshItems reads
			// filters.currentFilter.
			inventoryFilters.RefreshFilters();
			inventoryCards.RefreshItems();

			if (mode == Mode.Visitor)
			{
				//activate the energy bar on inventory visitor mode
				Game.instance.playerHud.forceShowEnergy = true;
			}
		}
	}

#endregion
}
