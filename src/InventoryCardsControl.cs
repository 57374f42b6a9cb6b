/*
 * Builds the cards shown inside the inventory panel, choosing and ordering the entries from the
 * owning InventoryControl's mode, the current filter and the item restriction. Mode, filters,
 * hero, visitor and restriction are all read through inventoryControl, so that reference must be
 * set before any refresh. RefreshItems empties the ListView, gathers objects into one array, adds
 * one card per object and publishes the same array as Game.instance.detailsArray. In QuestTrade
 * mode the first refresh only sends a server request, and OnGetTradeItems, registered by Init and
 * removed by Clear, fills _tradeItems and refreshes again.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using Bellanor;

namespace Bellanor
{
	public class InventoryCardsControl : Control
	{
		public InventoryControl inventoryControl { get; set; }

		public InventoryControl.Mode mode
		{
			get
			{
				return inventoryControl.mode;
			}
		}

		public InventoryFiltersControl filters
		{
			get
			{
				return inventoryControl.inventoryFilters;
			}
		}

		public string itemRestriction
		{
			get
			{
				return inventoryControl.itemRestriction;
			}
		}

		public Customer hero
		{
			get
			{
				return inventoryControl.hero;
			}
		}

		public Visitor visitor
		{
			get
			{
				return inventoryControl.visitor;
			}
		}

		/// <summary>
		/// Cached type of the item the visitor requested. It is looked up on first read, which
		/// needs visitor to be set, and is reset to null by Clear so the next visitor gets a fresh
		/// lookup.
		/// </summary>
		private string _visitorReqType;
		public string visitorReqType
		{
			get
			{
				if (_visitorReqType == null)
				{
					_visitorReqType = Game.instance.data.FindItem(visitor.RequestedUid).type;
				}
				return _visitorReqType;
			}
		}

		public ListView listView;
		public Action<object> onInventoryItemCardSelected;

		protected override void Start ()
		{
			base.Start();
			// Paired with the unsubscribe in OnDestroy, so selection changes reach
			// OnSelectedObjectChange only while this control exists.
			listView.onObjectSelected += OnSelectedObjectChange;
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();
			listView.onObjectSelected -= OnSelectedObjectChange;
		}

		public void Init()
		{
			// InventoryControl.Initialize calls this on every showing, and Clear removes the
			// listener, so the two must stay paired or replies would be handled twice.
			Game.instance.serverEventDispatcher.AddListener<GetTradeItemsEvent>(OnGetTradeItems, NetworkEventDispatcher.Priority.Normal);
		}

		public void Clear()
		{
			Game.instance.detailsArray = null;
			Game.instance.serverEventDispatcher.RemoveListener<GetTradeItemsEvent>(OnGetTradeItems);
			// Resetting the count to zero makes the next QuestTrade refresh send a new trade
			// request instead of reusing the old list.
			_tradeItemTypes = 0;
			_tradeItems.Clear();
			_visitorReqType = null;
		}

		public void RefreshItems()
		{
			// Cards from the previous call are removed first; otherwise each refresh would append
			// to the existing list.
			listView.DeleteAll();

			List<object> temp = new List<object>();

			// Stays empty when a branch assigns nothing, such as the first QuestTrade pass or a
			// mode with no case under a type filter, so the list and detailsArray become empty.
			object[] recipes = new object[0];
			if (filters.currentFilter == "all")
			{
				if (mode == InventoryControl.Mode.Craft)
				{
					temp.AddRange(Game.instance.user.Inventory.Where(x => (bool)x.CanCraft).Select(x => x));
					recipes = temp.ToArray();
					Utils.Quicksort(recipes, SortingUtils.FilterByRecents);
					// Only the first 15 recipes after sorting by recents are kept; for example, 40
					// craftable recipes give 15 cards.
					recipes = recipes.Take(15).ToArray();
				}
				else if (mode == InventoryControl.Mode.Quest)
				{
					if (!string.IsNullOrEmpty(itemRestriction))
					{
                        // The restriction is either a single item uid, found as a key in
                        // data.Items, or a comma-separated list of types; for example, a value
                        // "a,b" splits into "a" and "b". The single-uid case does not check
                        // hero.CanUseItemType.
                        if (Game.instance.data.Items.ContainsKey(itemRestriction))
                        {
                            //Certain item is requested
                            temp.AddRange(Game.instance.user.InventoryProxy.Where(x => x.Quantity > 0 && x.Uid == itemRestriction).Select(x => x));
                        }
                        else
                        {
                            //Any item of type is requested
                            List<string> itemTypes = itemRestriction.Split(',').ToList();
                            temp.AddRange(Game.instance.user.InventoryProxy.Where(x => x.Quantity > 0 && hero.CanUseItemType(x.InventoryItem.itemData.type) && itemTypes.Contains(x.InventoryItem.itemData.type)).Select(x => x));
                        }
					}
					else
					{
						temp.AddRange(Game.instance.user.InventoryProxy.Where(x => x.Quantity > 0 && hero.CanUseItemType(x.InventoryItem.itemData.type)).Select(x => x));
					}
					// SortByPower puts the strongest items first.
					temp.Sort(SortByPower);
					recipes = temp.ToArray();
				}
				else if (mode == InventoryControl.Mode.QuestTrade)
				{
					// A zero count means no request has been sent yet, so this pass sends it and
					// shows nothing. The reply calls RefreshItems again, and this time the else
					// branch lists what arrived. An empty reply still leaves the count nonzero, so
					// the request is not repeated.
					if (_tradeItemTypes == 0)
					{
						BuildTradeItems();
					}
					else
					{
						temp.AddRange(_tradeItems.Select(x => x));
						temp.Sort(SortByTradePower);
						recipes = temp.ToArray();
					}
				}
				else if (mode == InventoryControl.Mode.Visitor)
				{
					temp.AddRange(visitor.GetSuggestableItems().Select(x => x));
					recipes = temp.ToArray();
				}
				else if (mode == InventoryControl.Mode.TradeRequest)
				{
					temp.AddRange(Game.instance.data.Items.Where(x => x.Value.level <= Game.instance.user.Level).Select(x => x.Value));
					recipes = temp.ToArray();
					Utils.Quicksort(recipes, SortingUtils.FilterRecipeBook);
				}
				else if (mode == InventoryControl.Mode.Fusion)
				{
					// Items above the user's fusion_max level are left out, as are the types "ch"
					// and "si".
					long maxFusionLevel = (long)Game.instance.user.Modifier.value["fusion_max"];
					temp.AddRange(Game.instance.user.InventoryProxy.Where(x => x.InventoryItem.itemData.level <= maxFusionLevel && x.Quantity > 0 && x.InventoryItem.itemData.type != "ch" && x.InventoryItem.itemData.type != "si").Select(x => x));
					recipes = temp.ToArray();
                    Utils.Quicksort(recipes, SortingUtils.FilterRecipeBook);
				}
				else
				{
					//InventoryControl.Mode.Inventory || InventoryControl.Mode.Trade || InventoryControl.Mode.Repair
					//All filter: simply return all inventory items that has qty > 0
					temp.AddRange(Game.instance.user.InventoryProxy.Where(x => x.Quantity > 0).Select(x => x));
					recipes = temp.ToArray();
					Utils.Quicksort(recipes, SortingUtils.FilterInventoryAll);
				}
			}
			else if (filters.currentFilter == "fav" && (mode == InventoryControl.Mode.Craft || mode == InventoryControl.Mode.Fusion))
			{
				//Favorites filter: on Craft Mode, return recipes that is favorite and can craft | on Fusion mode, return favorite items < maxfusion level
				//favorites only applicable to charms
				if (mode == InventoryControl.Mode.Craft)
				{
					// Unlike the all-filter Craft case, favorites are not cut to 15.
					temp.AddRange(Game.instance.user.Inventory.Where(x => x.CanCraft && x.IsFavorite).Select(x => x));
					recipes = temp.ToArray();
					Utils.Quicksort(recipes, SortingUtils.FilterByRecents);
				}
				else
				{
					long maxFusionLevel = (long)Game.instance.user.Modifier.value["fusion_max"];
					temp.AddRange(Game.instance.user.InventoryProxy.Where(x => x.InventoryItem.IsFavorite && x.InventoryItem.itemData.level <= maxFusionLevel && x.Quantity > 0 && x.InventoryItem.itemData.type != "ch" && x.InventoryItem.itemData.type != "si").Select(x => x));
					recipes = temp.ToArray();
                    Utils.Quicksort(recipes, SortingUtils.FilterRecipeBook);
				}
			}
			else
			{
				// The "fav" filter reaches this branch only outside Craft and Fusion, and there it
				// shows the "ch" type instead.
				string filter = filters.currentFilter == "fav" ? "ch" : filters.currentFilter;
				if (mode == InventoryControl.Mode.Inventory)
				{
					//Populate Recipe Book
					foreach (ItemData id in Game.instance.data.Items.Select(x => x.Value).Where(x => x.type == filter))
					{
						temp.Add(id);
					}

					//Populate user-owned items
					List<InventoryItemProxy> ownedItemProxies = new List<InventoryItemProxy>();
					foreach (InventoryItemProxy iip in Game.instance.user.InventoryProxy.Where(x => x.InventoryItem.itemData.type == filter))
					{
						// A zero-quantity proxy removes the catalog entry for its uid. At this
						// point temp holds only ItemData, so the cast inside RemoveAll holds.
						if (iip.Quantity == 0)
						{
							//User doesn't own this item, so we grab recipe from recipebook and remove it from temp
							temp.RemoveAll(x => (x as ItemData).uid == iip.Uid);
						}

						// A minimum-quality proxy is kept even at zero quantity; other qualities
						// only when owned. For example, a uid with a minimum-quality proxy at
						// quantity 0 and a better one at quantity 2 shows both proxies and no
						// catalog entry.
						if (iip.Quality == iip.InventoryItem.MinQuality)
						{
							//User has this item in lowest quality
							ownedItemProxies.Add(iip);
						}

						if (iip.Quality != iip.InventoryItem.MinQuality && iip.Quantity > 0)
						{
							//User has a better version of this item, so we show it instead
							ownedItemProxies.Add(iip);
						}
					}
					// The result mixes ItemData and InventoryItemProxy objects, ordered together
					// by FilterRecipeBook.
					recipes = temp.Concat(ownedItemProxies.Select(x => x)).ToArray();

					Utils.Quicksort(recipes, SortingUtils.FilterRecipeBook);
				}
				else if (mode == InventoryControl.Mode.Visitor)
				{
					temp.AddRange(visitor.GetSuggestableItems().Where(x => x.ItemData.type == filter).Select(x => x));
					recipes = temp.ToArray();
				}
				else if (mode == InventoryControl.Mode.Quest)
				{
					temp.AddRange(Game.instance.user.InventoryProxy.Where(x => x.Quantity > 0 && x.InventoryItem.itemData.type == filter).Select(x => x));
					temp.Sort(SortByPower);
					recipes = temp.ToArray();
				}
				else if (mode == InventoryControl.Mode.QuestTrade)
				{
					temp.AddRange(_tradeItems.Where(x => x.ItemData.type == filter).Select(x => x));
					temp.Sort(SortByTradePower);
					recipes = temp.ToArray();
				}
				else if (mode == InventoryControl.Mode.Craft)
				{
					// Skins skip the CanCraft check and are sorted by level rather than by
					// favorites.
					if (filter != "si") //for skins, show all recipes in any unlocked recipe pack
					{
						temp.AddRange(Game.instance.user.Inventory.Where(x => x.CanCraft && x.itemData.type == filter).Select(x => x));
						recipes = temp.ToArray();
						Utils.Quicksort(recipes, SortingUtils.FilterByFavorites);
					}
					else
					{
						temp.AddRange(Game.instance.user.Inventory.Where(x => x.itemData.type == filter).Select(x => x));
						recipes = temp.ToArray();
						Utils.Quicksort(recipes, SortingUtils.FilterByLevel);
					}
				}
				else if (mode == InventoryControl.Mode.TradeRequest)
				{
					long playerLevel = Game.instance.user.Level;
					temp.AddRange(Game.instance.data.Items
						.Select(x => x.Value)
						.Where(x => x.level <= playerLevel && x.type == filter)
						.Select(x => x));
					recipes = temp.ToArray();
					Utils.Quicksort(recipes, SortingUtils.FilterRecipeBook);
				}
				else if (mode == InventoryControl.Mode.TradeOffer)
				{
					temp.AddRange(Game.instance.user.InventoryProxy.Where(x => x.Quantity > 0 && x.InventoryItem.itemData.type == filter).Select(x => x));
					recipes = temp.ToArray();
					Utils.Quicksort(recipes, SortingUtils.FilterByLevel);
				}
				else if (mode == InventoryControl.Mode.Fusion)
				{
					long maxFusionLevel = (long)Game.instance.user.Modifier.value["fusion_max"];
					temp.AddRange(Game.instance.user.InventoryProxy.Where(x => x.InventoryItem.itemData.level <= maxFusionLevel && x.Quantity > 0 && x.InventoryItem.itemData.type == filter).Select(x => x));
					recipes = temp.ToArray();
					Utils.Quicksort(recipes, SortingUtils.FilterByLevel);
				}
			}

			//create list
			for (int i = 0; i < recipes.Length; i++)
			{
				// Each card gets the object together with the current mode, hero and visitor, so
				// one card type renders every kind of entry.
				listView.AddItem(new InventoryItemCardControl.CardInfo(mode, recipes[i], hero, visitor));
			}

			// Holds the same objects in the same order as the cards; Clear sets it back to null.
			Game.instance.detailsArray = recipes;
		}

		/// <summary>
		/// Orders by descending Power and breaks ties with SortingUtils.FilterByLevel. Both
		/// arguments are expected to be InventoryItemProxy.
		/// </summary>
		int SortByPower(object a, object b)
		{
			InventoryItemProxy aiip = a as InventoryItemProxy;
			InventoryItemProxy biip = b as InventoryItemProxy;
			int c = biip.Power.CompareTo(aiip.Power);
			return (c != 0) ? c : SortingUtils.FilterByLevel(a, b);
		}

		int SortByTradePower(object a, object b)
		{
			TradeItemData ati = a as TradeItemData;
			TradeItemData bti = b as TradeItemData;
			// Power is computed from each entry's item data and quality, highest first. Ties fall
			// back to the higher item level.
			int c = InventoryItem.GetItemPower(bti.ItemData, bti.Quality).CompareTo(InventoryItem.GetItemPower(ati.ItemData, ati.Quality));
			return (c != 0) ? c : SortByTradeLevel(a, b);
		}

		int SortByTradeLevel (object a, object b)
		{
			TradeItemData ati = a as TradeItemData;
			TradeItemData bti = b as TradeItemData;
			return bti.ItemData.level.CompareTo(ati.ItemData.level);
		}

		private void OnSelectedObjectChange()
		{
			// Passes on whatever object the ListView reports as selected.
			if (onInventoryItemCardSelected != null) onInventoryItemCardSelected.Fire(listView.SelectedObject);
		}

		#region Quest Trading
		/// <summary>
		/// Replies append to this list, and only Clear empties it.
		/// </summary>
		List<TradeItemData> _tradeItems = new List<TradeItemData>();
		int _tradeItemTypes = 0;

		void BuildTradeItems()
		{
			List<string> itemTypes = itemRestriction.Split(',').ToList();
			// For example, "a,b" gives 2. Here the count only marks that a request is pending, and
			// the whole restriction string goes to the server unchanged.
			_tradeItemTypes = itemTypes.Count;
			Game.instance.ServerSend("command", "GetTradeItemsByType", "itemType", itemRestriction, "tradeType", "offer");
		}

		void OnGetTradeItems(object sender, NetworkEventDispatcher.EventArgs e)
		{
			GetTradeItemsEvent evt = e.evt as GetTradeItemsEvent;
			// Even when the event is of another type, the list is still rebuilt.
			if (evt != null)
			{
				foreach (object i in evt.items)
				{
					TradeItemData item = new TradeItemData();
					// Each received entry is expected to be a dictionary that TradeItemData reads
					// its fields from.
					item.UpdateFrom(i as Dictionary<string, object>);
					_tradeItems.Add(item);
				}
			}

			RefreshItems();
		}
		#endregion
	}

}
