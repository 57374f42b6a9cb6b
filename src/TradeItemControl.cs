/*
 * A selectable card for one listed trade item; its data is a CardData holding the trade mode and
 * the TradeItemData. OnUpdateUI creates the inner ItemControl once, picks gold or gems as the
 * shown price, shows the user's owned quantity in Request mode and decides whether the card can be
 * clicked. Clicking opens a TradeConfirmation popup. Its callbacks merge server updates into the
 * item data and, after a change, fire the static disableItem event so every subscribed card turns
 * its button off.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Bellanor {
	public class TradeItemControl : SelectableObjectControl {

		/// <summary>
		/// Shared by all cards: each one subscribes in Initialize and unsubscribes in Shutdown.
		/// </summary>
		public static System.Action disableItem;

		public ButtonController selectionButton;
        public ItemControl itemPrefab;
        private ItemControl itemControl;
        public RectTransform itemContent;
        public Image goldIcon;
        public Image gemsIcon;
        public TextMeshProUGUI itemQuantity;
        public TextMeshProUGUI itemPrice;
        public RectTransform inventoryPanel;
        public TextMeshProUGUI inventoryQuantity;
        public TradeConfirmation buyConfirmationPrefab;
        public Material desaturate;
        Material _desaturate;

        public Material redMat;
        public Material defaultMat;

        public struct CardData {
        	public TradeControl.Mode mode;
        	public TradeItemData tData;

        	public CardData(TradeControl.Mode mode, TradeItemData tData) {
        		this.mode = mode;
        		this.tData = tData;
        	}
        }

        private TradeItemData tData {
        	get {
        		if(data == null) return null;
        		return ((CardData)data).tData;
        	}
        }

        private TradeControl.Mode mode {
        	get { return ((CardData)data).mode; }
        }

        #region Control specializations

        protected override void Initialize () {
			base.Initialize();
			disableItem += OnDisableItem;
			selectionButton.onClick.AddListener(OnSelection);
		}

		protected override void Shutdown () {
			base.Shutdown();
			disableItem -= OnDisableItem;
        	selectionButton.onClick.RemoveListener(OnSelection);
			data = null;
			// Clearing both data references leaves nothing from the old item on the card.
			if(itemControl != null) itemControl.data = null;
		}

		void OnDisableItem () {
			selectionButton.interactable = false;
		}

		protected override void OnUpdateUI() {
			if(tData != null) {

		        if(_desaturate == null) {
					_desaturate = Instantiate(desaturate) as Material;
				}

		        if(itemControl == null) {
		            itemControl = Clone<ItemControl>(itemPrefab);
		            itemControl.SetParent(itemContent);
		            itemControl.fxSize = ItemControl.FxSize.Small;
		        }
		        itemControl.data = tData;

		        // && binds tighter than ||. Gold shows when the item has a gold price and the user
		        // has that much gold, or the item has no gems price, or the user has too few gems;
		        // items with Count 0 always show gold. For a price of 100 gold or 5 gems, a user
		        // with 50 gold and 10 gems sees gems.
		        bool hasGold = tData.Gold > 0 && (Game.instance.user.Gold >= tData.Gold || tData.Gems <= 0 || Game.instance.user.Gems < tData.Gems) || tData.Count == 0;
		        goldIcon.gameObject.SetActive(hasGold);
		        gemsIcon.gameObject.SetActive(!hasGold);
		        itemQuantity.text = string.Format("x{0}", Utils.FormatNumber(tData.Count));
		        itemPrice.text = tData.Count > 0 ? Utils.abreviateNumber(hasGold ? tData.Gold : tData.Gems) : "0";

		        InventoryItemProxy iip = Game.instance.user.FindInventoryItemProxy(tData.ItemUid, tData.Quality);
		        if(mode == TradeControl.Mode.Request) {
			        inventoryPanel.gameObject.SetActive(true);
		        	if(iip != null) {
			        	inventoryQuantity.text = string.Format("{0}", iip.Quantity);
						inventoryQuantity.fontSharedMaterial = defaultMat;
			        } else {
			        	inventoryQuantity.text = "0";
						inventoryQuantity.fontSharedMaterial = redMat;
			        }
		        } else {
			        inventoryPanel.gameObject.SetActive(false);
		        }

		        // In Request mode the button also needs an owned, nonzero quantity of this item at
		        // this quality.
		        selectionButton.interactable = tData != null
		        	&& tData.Count > 0
		        	&& ((mode != TradeControl.Mode.Request) || (iip != null && iip.Quantity != 0));
			}
		}

		void OnSelection () {
			var conf = Clone<TradeConfirmation>(buyConfirmationPrefab, false);
			conf.tradeMode = mode;
			conf.onExit += (hasChanged) => {
				selected = true;
				if(hasChanged) Utils.Fire(disableItem);
			};
			conf.onTradeItemDataChange += (Dictionary<string, object> dataUpdate) => {
				tData.UpdateFrom(dataUpdate);
				UpdateUI();
			};
			conf.data = tData;
			WindowManager.instance.SetPopupWindow(conf);
		}
		#endregion
	}
}
