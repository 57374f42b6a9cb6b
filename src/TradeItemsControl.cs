/*
 * The trade item list. RefreshItems sends a server command chosen by the current filter and trade
 * mode. Each GetTradeItemsEvent response replaces the whole list with cards built from the
 * returned items.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Bellanor {
	public class TradeItemsControl : Control {
		[HideInInspector]
		public TradeControl tradeControl {
			get; set;
		}

		public ListView listView;

		public TradeControl.Mode mode {
			get {
				return tradeControl.mode;
			}
		}

		string filterType {
			get {
				return tradeControl.tradeFilters.currentFilter;
			}
		}

		ServerCommand _command;

		#region Control specialization

        protected override void Start() {
			base.Start();
			_command = new ServerCommand();
			listView.onObjectSelected += OnObjectSelected;
			Game.instance.serverEventDispatcher.AddListener<GetTradeItemsEvent>(OnGetItems);
        }

        protected override void OnDestroy() {
        	base.OnDestroy();
			listView.onObjectSelected -= OnObjectSelected;
			Game.instance.serverEventDispatcher.RemoveListener<GetTradeItemsEvent>(OnGetItems);
        }

        void OnObjectSelected () {
        	RefreshItems();
        }

		public void RefreshItems () {
			if(filterType == "all") {
				// tradeType is the mode name in lower case; the fav filter requests by type "ch",
				// and any other filter sends its own type.
				_command.Send("command", "GetTradeItems", "trade", "recent", "tradeType", mode.ToString().ToLower());
			} else if(filterType == "fav") {
				_command.Send("command", "GetTradeItemsByType", "itemType", "ch", "tradeType", mode.ToString().ToLower());
			} else {
				_command.Send("command", "GetTradeItemsByType", "itemType", filterType, "tradeType", mode.ToString().ToLower());
			}
		}

        void OnGetItems(object sender, NetworkEventDispatcher.EventArgs args) {
        	// The list is cleared first, and each card is tagged with the mode that is current
        	// when the response arrives.
        	listView.DeleteAll();
        	var evt = args.evt as GetTradeItemsEvent;

        	foreach(var data in evt.items) {
        		var tData = new TradeItemData();
            	// Each item entry is read as a key-value dictionary into a new TradeItemData.
            	tData.UpdateFrom(data as Dictionary<string, object>);
        		listView.AddItem(new TradeItemControl.CardData(mode, tData));
        	}

        }

		#endregion
	}
}
