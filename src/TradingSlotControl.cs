/*
 * One trade slot in the slots panel, bound to a Trade as its data. It listens for the trade's
 * onChanges only while enabled and redraws on each change. The redraw chooses among the lock,
 * cooldown, idle, active and gather panels from the trade's state. Update counts the cooldown down
 * every frame. A click does one of three things: it opens the unlock popup for a locked slot,
 * collects pending incoming results, or passes the trade to onTradeSelected.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Bellanor {
	public class TradingSlotControl : ObjectControl {

		public RectTransform activePanel;
		public RectTransform gatherPanel;
		public RectTransform cooldownPanel;
		public ItemControl itemPrefab;
		ItemControl itemControl;
		public RectTransform itemContent;
		public TextMeshProUGUI idleText;
		
		public Image lockImage;

		public ButtonController button;

		public TextMeshProUGUI kindText;
		public TextMeshProUGUI quantityText;
		public Image quantityPanel;

		public RectTransform offerGatherPanel;
		public ImageLoader offerCurrency;
		public TextMeshProUGUI offerQuantity;

		public RectTransform requestGatherPanel;
        public RectTransform requestItemContent;
        public TextMeshProUGUI requestQuantity;
        ItemControl requestItemControl;

		public TextMeshProUGUI cooldownTitle;
		public TextMeshProUGUI cooldownText;

		public System.Action<Trade> onTradeSelected;

		ServerCommand _command;

		#region Control specialization

		Trade trade { get { return data as Trade; } }

		/// <summary>
		/// trade reads base.data, so the unsubscribe uses the old trade and the subscribe uses the
		/// new one. Subscribing only when active and enabled keeps it paired with the unsubscribe
		/// in OnDisable.
		/// </summary>
		public override object data {
			get {
				return base.data;
			}
			set {
				if(trade != null) {
					trade.callbackContext.onChanges -= OnTradeChanges;
				}
				base.data = value;
				if(trade != null && isActiveAndEnabled) {
					trade.callbackContext.onChanges += OnTradeChanges;
				}
			}
		}

		protected override void Start () {
			base.Start();
			_command = new ServerCommand();
			button.onClick.AddListener(TriggerTrade);
		}

		protected override void OnDestroy () {
			base.OnDestroy();
			button.onClick.RemoveListener(TriggerTrade);
			// Assigning null through the setter detaches the handler from the last trade.
			data = null;
		}

		protected override void OnEnable () {
			if(trade != null) {
				trade.callbackContext.onChanges += OnTradeChanges;
			}
			UpdateUI();
		}

		protected override void OnDisable () {
			if(trade != null) {
				trade.callbackContext.onChanges -= OnTradeChanges;
			}
		}

		void OnTradeChanges (object sender, CallbackArgs e) {
			UpdateUI();
		}

		protected override void OnUpdateUI () {
			// The main item view is created once, on the first draw, and then reused.
			if(itemControl == null) {
				itemControl = Clone<ItemControl>(itemPrefab);
				itemControl.SetParent(itemContent);
			}

			if(trade != null) {
				kindText.text = string.Empty;
				idleText.text = Game.instance.text.GetText("call_to_action_trade");
				cooldownTitle.text = Game.instance.text.GetText("trade_slot_cooldown");

				// A Creation of 0 leaves the item view empty.
				itemControl.data = trade.Creation > 0 ? trade.Data : null;
				quantityPanel.gameObject.SetActive(false);

				activePanel.gameObject.SetActive(true);
				gatherPanel.gameObject.SetActive(false);
				cooldownPanel.gameObject.SetActive(false);

				// Checks run in this order: locked slot, running cooldown, created trade,
				// otherwise idle. Only the first one that applies changes the panels set above.
				if(trade.Locked == false) {
					lockImage.gameObject.SetActive(false);
					if(trade.Cooldown > 0 && trade.CooldownLocalCompleteAt > System.DateTime.Now) {
						cooldownPanel.gameObject.SetActive(true);
					} else if(trade.Creation > 0) {
						idleText.gameObject.SetActive(false);
						quantityPanel.gameObject.SetActive(true);
						kindText.text = trade.Data.Type == "offer" ? Game.instance.text.GetText("trade_create_top_offer") : Game.instance.text.GetText("trade_create_top_request");
						quantityText.text = string.Format("x{0}", trade.Data.Quantity);
						quantityPanel.gameObject.SetActive(true);

						// Pending incoming results swap the active panel for the gather panel,
						// which shows its offer or request half according to the trade's type.
						if(trade.Incoming > 0) {
							gatherPanel.gameObject.SetActive(true);
							activePanel.gameObject.SetActive(false);

							requestGatherPanel.gameObject.SetActive(trade.Data.Type == "request");
							offerGatherPanel.gameObject.SetActive(trade.Data.Type == "offer");

							if(trade.Data.Type == "offer") {
								trade.hasSoldAny.Set(true);
								if(trade.Data.Gold > 0) {
									offerCurrency.LoadAsync("icon_coin");
									// Earnings per unit are the price times tradeTaxGold, raised
									// to at least 1 and floored, then multiplied by the incoming
									// count. For 200 gold, a constant of 0.9 and 3 incoming:
									// floor(180) × 3 = 540.
									offerQuantity.text = string.Format("x{0}", Utils.abreviateNumber(trade.Incoming * Mathf.FloorToInt(Mathf.Max(1, trade.Data.Gold * Game.instance.data.Constants.tradeTaxGold))));
								} else {
									offerCurrency.LoadAsync("icon_gem");
									offerQuantity.text = string.Format("x{0}", Utils.abreviateNumber(trade.Incoming * Mathf.FloorToInt(Mathf.Max(1, trade.Data.Gems * Game.instance.data.Constants.tradeTaxGems))));
								}
							} else {
								// The request item view is also created only once, under its own
								// content.
								if(requestItemControl == null) {
									requestItemControl = Clone<ItemControl>(itemPrefab);
									requestItemControl.SetParent(requestItemContent);
								}
								requestItemControl.data = trade.Data;
								if(requestItemControl.data != null) {
									requestItemControl.UpdateUI();
								}
								requestQuantity.text = Utils.abreviateNumber(trade.Incoming);
							}
						}
					} else {
						idleText.gameObject.SetActive(true);
					}
				} else {
					idleText.gameObject.SetActive(false);
					lockImage.gameObject.SetActive(true);
				}
			}
		}

		void Update () {
			if(trade != null) {
				// Runs every frame; while the remaining time is positive, it updates the countdown
				// text.
				var ts = trade.CooldownLocalCompleteAt - System.DateTime.Now;
				if(ts.TotalMilliseconds > 0) {
					cooldownText.text = Utils.FormatTimeSpan(ts);
				} else if(trade.Cooldown > 0) {
					// Once the local completion time has passed, Cooldown is cleared, so the next
					// redraw skips the cooldown panel.
					trade.Cooldown.Set(0);
				}
			}
		}

		void TriggerTrade () {
			if(trade != null) {
				if(trade.Locked.value) {
					// The unlock price is looked up by the number of unlocked slots; with 2
					// unlocked, FindTradeSlot(2) gives the next slot's data.
					var slotData = Game.instance.data.FindTradeSlot(Game.instance.user.Trades.Count(x => x.Locked == false));
					AlertPopupControl.Config confi = new AlertPopupControl.Config();
					confi.isFullscreen = false;
					confi.ignoreBlur = true;
					confi.topImage = "icon_trade";
					confi.title = Game.instance.text.GetText("slot_add_trade");
					confi.body = Game.instance.text.GetText("slot_add_trade_description");

					confi.button1 = new AlertPopupControl.Button();
					// The gold unlock is offered only at or above the slot's level; below it, the
					// first button just shows the required level and is disabled. The gems button
					// is always offered.
					if(Game.instance.user.Level >= slotData.level) {
						confi.button1.mode = AlertPopupControl.Button.Mode.Gold;
						confi.button1.goldCost = slotData.gold;
						confi.button1.text = Utils.abreviateNumber(slotData.gold, 1);
						confi.button1.action = () => {
							_command.Send("command", "UnlockNextSlot", "useGems", false, "gemsPrediction", 0, "kind", User.UNLOCK_SLOT_TRADE);
						};
					} else {
						confi.button1.mode = AlertPopupControl.Button.Mode.Custom;
						confi.button1.customImage = "level_player_empty";
						confi.button1.text = Utils.FormatNumber(slotData.level);
						confi.button1.interactable = false;
					}

					confi.button2 = new AlertPopupControl.Button();
					confi.button2.name = "BuyWithGemsButton";
					confi.button2.mode = AlertPopupControl.Button.Mode.Gems;
					confi.button2.gemsCost = slotData.gems;
					confi.button2.text = Utils.FormatNumber(slotData.gems);
					confi.button2.action = () => {
						Analytics.LogEvent("Gems:Purchase:SlotUnlock:" + "Craft" + ":" + confi.button2.gemsCost);
						Game.instance.soundManager.PlaySound(eSoundId.eSFX_CollectGems, null);

						_command.Send("command", "UnlockNextSlot", "useGems", true, "gemsPrediction", slotData.gems, "kind", User.UNLOCK_SLOT_TRADE);
					};
					AlertPopupControl.Show(confi);
				} else if(trade.Incoming > 0) {
					if(trade.Data.Gems > 0) {
						Game.instance.soundManager.PlaySound(eSoundId.eSFX_CollectGems, null);
					} else if(trade.Data.Gold > 0) {
						Game.instance.soundManager.PlaySound(eSoundId.eSFX_CollectCoins, null);
					}
					// Collecting sends TradeProcess by slot Index, then updates local state right
					// after sending, without waiting for a reply.
					_command.Send("command", "TradeProcess", "trade", trade.Index);

					// On client side we want to update InventoryItem incoming trade count
					var iip = Game.instance.user.FindInventoryItemProxyByUid(trade.Data.Uid, trade.Data.Quality);
					if(iip != null) {
						iip.InventoryItem.TradedCount.Set(iip.InventoryItem.TradedCount + trade.Incoming);
					}

					// Zeroing Incoming keeps a second click from collecting again and sends later
					// clicks to onTradeSelected.
					trade.Incoming.Set(0);
				} else {
					// Unlocked slots with nothing to collect hand the trade to listeners such as
					// TradingSlotsControl.
					Utils.Fire(onTradeSelected, trade);
				}
			}
		}

		#endregion
	}
}
