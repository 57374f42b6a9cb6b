/*
 * Builds a TradingSlotControl for each trade slot, in Index order, stopping after the first locked
 * one. It forwards each slot's selection through its own onTradeSelected. When trades change, it
 * appends slot views as more slots unlock.
 */
using System.Linq;
using UnityEngine;

namespace Bellanor {
	public class TradingSlotsControl : Control {

		public TradingSlotControl tradingSlotPrefab;
		public RectTransform content;

		public System.Action<Trade> onTradeSelected;

		#region Control specialization

        protected override void Start() {
			base.Start();

			// show unlocked slots and the first locked one
			foreach(var slot in Game.instance.user.Trades.OrderBy(x => x.Index)) {
                var uiSlot = Clone<TradingSlotControl>(tradingSlotPrefab, false);
                uiSlot.data = slot;
                uiSlot.onTradeSelected += OnTradeSelection;
                uiSlot.SetParent(content);
				if(slot.Locked == true) {
					break;
				}
			}

			// refresh when trade slots change
			Game.instance.user.Trades.onChildChange += OnSlotsUpdate;
        }

        protected override void OnDestroy() {
        	base.OnDestroy();

			// remove events just in case
			var slots = content.GetComponentsInChildren<TradingSlotControl>();
			foreach(var slot in slots) {
        		slot.onTradeSelected -= OnTradeSelection;
			}


			Game.instance.user.Trades.onChildChange -= OnSlotsUpdate;
        }

        /*
		 * Show unlocked slots and the first locked one
		 */
		void OnSlotsUpdate (object sender, CallbackArg e) {
			var unlockedCount = Game.instance.user.Trades.Count(x => x.Locked == false);
			// New views are added only when the unlocked count reaches the number of views, that
			// is, when the shown locked slot has been unlocked.
			if(unlockedCount >= content.childCount) { // new one!
				// Adds views up to position unlockedCount, which is one locked slot past the
				// unlocked ones, capped at the trade count. With 3 views and 3 unlocked, it adds
				// position 3 only.
				for(int i = content.childCount; i < unlockedCount + 1 && i < Game.instance.user.Trades.Count; i++) {
					var slot = Game.instance.user.Trades[i];
	                var uiSlot = Clone<TradingSlotControl>(tradingSlotPrefab, false);
	                uiSlot.data = slot;
	                uiSlot.onTradeSelected += OnTradeSelection;
	                uiSlot.SetParent(content);
				}
			}

		}

		void OnTradeSelection (Trade trade) {
			Utils.Fire(onTradeSelected, trade);
		}

		#endregion
	}
}
