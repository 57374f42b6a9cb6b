/*
 * The filter strip of the trade screen. It fills a ListView with a fixed list of filters and
 * restores the last choice saved in the game cookie. On each selection it saves the new choice and
 * asks the trade items list to reload. The cookie key combines the user Id with the items list's
 * mode, so each mode keeps its own filter; for user 42 the key is "42:TradeFilter:" followed by
 * the mode name.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Bellanor {
	public class TradeFiltersControl : Control {

		[HideInInspector]
		public TradeControl tradeControl {
			get; set;
		}

		public ListView listView;

		/// <summary>
		/// With nothing selected this returns a new Filter with default values (mode Recent, type
		/// null, enabled) rather than null.
		/// </summary>
		public TradeFilterControl.Filter currentFilter {
			get {
				if(listView.SelectedObject != null) {
					return (TradeFilterControl.Filter)listView.SelectedObject;
				}

				return new TradeFilterControl.Filter();
			}
		}

		#region Control specialization

		List<TradeFilterControl.Filter> _itemTypes = new List<TradeFilterControl.Filter>() {
			new TradeFilterControl.Filter(TradeFilterControl.Mode.Recent, "recent"),
			new TradeFilterControl.Filter(TradeFilterControl.Mode.Popular, "fav"),
			new TradeFilterControl.Filter(TradeFilterControl.Mode.Item, "ws"),
			new TradeFilterControl.Filter(TradeFilterControl.Mode.Item, "wd"),
			new TradeFilterControl.Filter(TradeFilterControl.Mode.Item, "wa"),
			new TradeFilterControl.Filter(TradeFilterControl.Mode.Item, "wp"),
			new TradeFilterControl.Filter(TradeFilterControl.Mode.Item, "wm"),
			new TradeFilterControl.Filter(TradeFilterControl.Mode.Item, "wb"),
			new TradeFilterControl.Filter(TradeFilterControl.Mode.Item, "wt"),
			new TradeFilterControl.Filter(TradeFilterControl.Mode.Item, "wg"),
			new TradeFilterControl.Filter(TradeFilterControl.Mode.Item, "ah"),
			new TradeFilterControl.Filter(TradeFilterControl.Mode.Item, "am"),
			new TradeFilterControl.Filter(TradeFilterControl.Mode.Item, "al"),
			new TradeFilterControl.Filter(TradeFilterControl.Mode.Item, "hh"),
			new TradeFilterControl.Filter(TradeFilterControl.Mode.Item, "hl"),
			new TradeFilterControl.Filter(TradeFilterControl.Mode.Item, "gh"),
			new TradeFilterControl.Filter(TradeFilterControl.Mode.Item, "gl"),
			new TradeFilterControl.Filter(TradeFilterControl.Mode.Item, "bh"),
			new TradeFilterControl.Filter(TradeFilterControl.Mode.Item, "bl"),
			new TradeFilterControl.Filter(TradeFilterControl.Mode.Item, "s"),
			new TradeFilterControl.Filter(TradeFilterControl.Mode.Item, "uh"),
			new TradeFilterControl.Filter(TradeFilterControl.Mode.Item, "up"),
			new TradeFilterControl.Filter(TradeFilterControl.Mode.Item, "us"),
			new TradeFilterControl.Filter(TradeFilterControl.Mode.Item, "uw"),
			new TradeFilterControl.Filter(TradeFilterControl.Mode.Item, "xl"),
			new TradeFilterControl.Filter(TradeFilterControl.Mode.Item, "xp"),
			new TradeFilterControl.Filter(TradeFilterControl.Mode.Item, "xr"),
			new TradeFilterControl.Filter(TradeFilterControl.Mode.Item, "si"),
			new TradeFilterControl.Filter(TradeFilterControl.Mode.Item, "ch"),
		};

		/// <summary>
		/// tradeControl must be set before Start, since both the cookie key and the refresh go
		/// through it.
		/// </summary>
		TradeItemsControl tradeItems {
			get {
				return tradeControl.tradeItems;
			}
		}

        protected override void Start() {
			base.Start();
			// Subscribing before restoring the selection means any selection event raised by that
			// assignment is handled.
			listView.onObjectSelected += OnSelectedFilterChange;

			foreach(TradeFilterControl.Filter type in _itemTypes) {
				listView.AddItem(type);
			}

			string cookieFilter = Game.instance.gameCookie.GetString(Game.instance.user.Id + ":TradeFilter:" + tradeItems.mode, string.Empty);
			if(!string.IsNullOrEmpty(cookieFilter)) {
				// Types in the list are unique, so at most one matches; a saved type that is not
				// in the list leaves the selection null.
				listView.SelectedObject = _itemTypes.SingleOrDefault(x => x.type == cookieFilter);
			} else {
				// With no saved choice, the first entry, the recent filter, is selected.
				listView.SelectedObject = _itemTypes[0];
			}
        }

        protected override void OnDestroy() {
        	base.OnDestroy();
			listView.onObjectSelected -= OnSelectedFilterChange;
        }

        void OnSelectedFilterChange() {
			Game.instance.gameCookie.SetString(Game.instance.user.Id + ":TradeFilter:" + tradeItems.mode, ((TradeFilterControl.Filter)listView.SelectedObject).type);
			// Flushed at once so the choice is written out right away.
			Game.instance.gameCookie.Flush();
			tradeItems.RefreshItems();
        }
		#endregion
	}
}
