/*
 * One row of the missing-components list, driven by a ComponentInfo set as data. A resource row
 * shows stored versus needed and offers a gem refill. An item row shows owned versus needed at the
 * required quality and offers trade, craft, or a quest for "si" items. Refill and trade send
 * server commands through the shared _command; the trade reply arrives as a GetTradeItemEvent and
 * fills a TradeConfirmation popup. inventoryHasChanged tells the parent list when a trade changed
 * the inventory, and the quest path moves to the tavern and opens the adventure picked during
 * OnUpdateUI.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using TMPro;

namespace Bellanor
{
	public class MissingComponentControl : ObjectControl
	{
		/// <summary>
		/// A row fills either resource or iData; quality is read only for items.
		/// </summary>
		public class ComponentInfo
		{
			public Resource resource;
			public ItemData iData;
			public long quantity;
			public long quality;
			public bool isOdd = false;

			public enum Mode
			{
				Resource,
				Item,
				Invalid
			}

			/// <summary>
			/// resource takes precedence when both are set. OnUpdateUI treats anything that is not
			/// Item as a resource row.
			/// </summary>
			public Mode mode
			{
				get
				{
					if (resource != null ) return Mode.Resource;
					if (iData != null) return Mode.Item;
					return Mode.Invalid;
				}
			}
		};

		public Image cross;
		public Image check;
		public ImageLoader requirementImage;
		public TextMeshProUGUI componentName;
		public TextMeshProUGUI componentQuantity;
		public ButtonController refillButton;
		public ButtonController tradeButton;
		public ButtonController craftButton;
		public ButtonController questButton;
		public Material[] qualitiesNameMaterials;
		public Material quantityNormal;
		public Material quantityMissing;
		public ConfirmGemsPurchaseControl refillConfirm;
		public TradeConfirmation tradePrefab;
		private TradeConfirmation _tradeControl;
		public System.Action inventoryHasChanged;
		private InventoryItem _ii;
		private AdventureData _adventureData;

		/// <summary>
		/// Shared by refill and trade; OnRefillResponse attaches to it only for the length of one
		/// refill request.
		/// </summary>
		private ServerCommand _command = new ServerCommand();

		ComponentInfo componentInfo
		{
			get { return data as ComponentInfo; }
		}

		protected override void Start()
		{
			base.Start();
			tradeButton.onClick.AddListener(OnTrade);
			craftButton.onClick.AddListener(OnCraft);
			refillButton.onClick.AddListener(OnRefill);
			questButton.onClick.AddListener(OnQuest);
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();

			data = null;
			// Drops the trade listener in case a GetTradeItem reply never arrived.
			Game.instance.serverEventDispatcher.RemoveListener<GetTradeItemEvent>(OnGetItem);
			_tradeControl = null;
			tradeButton.onClick.RemoveListener(OnTrade);
			craftButton.onClick.RemoveListener(OnCraft);
			refillButton.onClick.RemoveListener(OnRefill);
			questButton.onClick.RemoveListener(OnQuest);
		}

		protected override void OnUpdateUI()
		{
			if (componentInfo == null) return;

			if (componentInfo.mode == ComponentInfo.Mode.Item)
			{
				refillButton.gameObject.SetActive(false);
				tradeButton.gameObject.SetActive(true);
				requirementImage.LoadAsync(componentInfo.iData.uid);
				// The quality picks the name prefix and also indexes qualitiesNameMaterials, so
				// the array needs an entry for every quality in use.
				var ql = System.Convert.ToInt32(componentInfo.quality);
				var rName = Utils.FormatTitle(componentInfo.iData.name);
				if( ql > 0 )
				{
					rName = string.Format("{0} {1}",Utils.FormatTitle(Game.instance.data.GetText("item_quality_" + ql)), rName);
				}
				componentName.text = rName;
				componentName.fontSharedMaterial = qualitiesNameMaterials[ql];
				_ii = Game.instance.user.FindInventoryItemByUid(componentInfo.iData.uid);
				// Counts only the player's stock at the required quality; an unowned item counts
				// as 0.
				long playerQty = ( _ii != null ) ? _ii.TotalQuantity((long)ql) : 0;
				// The owned count is capped at the need: owning 7 of 5 shows "5 / 5", and owning 2
				// shows "2 / 5".
				componentQuantity.text = string.Format("{0} / {1}", System.Math.Min(playerQty, componentInfo.quantity), componentInfo.quantity);
				if (playerQty >= componentInfo.quantity)
				{
					componentQuantity.fontSharedMaterial = quantityNormal;
					cross.gameObject.SetActive(false);
					check.gameObject.SetActive(true);
				}
				else
				{
					componentQuantity.fontSharedMaterial = quantityMissing;
					cross.gameObject.SetActive(true);
					check.gameObject.SetActive(false);
				}
				// Craft needs an owned entry that can be crafted, a required quality no higher
				// than its MinQuality, and that entry's own requirements met for one craft.
				craftButton.interactable = ( _ii != null && _ii.CanCraft == true && componentInfo.quality <= _ii.MinQuality && _ii.HaveRequirements(1, false) );
				// Items of type "si" get the quest button instead of craft.
				craftButton.gameObject.SetActive( componentInfo.iData.type != "si" );
				questButton.gameObject.SetActive( componentInfo.iData.type == "si" );
				if( questButton.gameObject.activeInHierarchy ){
					// Among available adventures, keeps the one whose item reward is this item
					// with the largest maxQty; the strict comparison keeps the first one on ties.
					// _adventureData is what OpenAdventure opens, and the button is disabled when
					// no adventure matches.
					long maxItemQuantity = 0;
					foreach( AdventureData e in Game.instance.user.availableAdventures ){
						AdventureRewardData rewards = Game.instance.user.FindAdventureRewardData(e.uid);
						if( rewards != null && rewards.type == AdventureRewardData.Type.Item ){
							if( rewards.uid == componentInfo.iData.uid ){
								if( rewards.maxQty > maxItemQuantity ){
									maxItemQuantity = rewards.maxQty;
									_adventureData = e;
								}
							}
						}
					}
					questButton.interactable = maxItemQuantity > 0;
				}
			}
			else
			{
				tradeButton.gameObject.SetActive(false);
				craftButton.gameObject.SetActive(false);
				questButton.gameObject.SetActive(false);
				requirementImage.LoadAsync(componentInfo.resource.Uid);
				componentName.text = Utils.FormatTitle(Game.instance.text.GetText( componentInfo.resource.Uid, true ));
				componentName.fontSharedMaterial = qualitiesNameMaterials[0];
				componentQuantity.text = string.Format("{0} / {1}", Mathf.Min((long)componentInfo.resource.Stored, componentInfo.quantity),
				                                       componentInfo.quantity);
				if ((long)componentInfo.resource.Stored >= componentInfo.quantity)
				{
					componentQuantity.fontSharedMaterial = quantityNormal;
					cross.gameObject.SetActive(false);
					check.gameObject.SetActive(true);
					refillButton.gameObject.SetActive(false);
				}
				else
				{
					componentQuantity.fontSharedMaterial = quantityMissing;
					cross.gameObject.SetActive(true);
					check.gameObject.SetActive(false);
					refillButton.gameObject.SetActive(true);
				}
				// Prices the shortfall: needing 100 with 60 stored prices 40 units. The button is
				// hidden when nothing is missing.
				var calculatedFefillQuantity = componentInfo.quantity - (long)componentInfo.resource.Stored;
				refillButton.text = Utils.FormatNumber(componentInfo.resource.GemCost(calculatedFefillQuantity), ',');
			}
		}

		void OnRefill()
		{
			long refillQty = componentInfo.quantity - (long)componentInfo.resource.Stored;
			long gemPrice = componentInfo.resource.GemCost(refillQty);

			// The left side equals quantity, so a refill is refused when the need exceeds the
			// storage capacity, e.g. 500 needed with a 400 bin.
			if ( refillQty + (long)componentInfo.resource.Stored <= componentInfo.resource.Storage )
			{
				if ((long)Game.instance.user.Gems >= gemPrice)
				{
					refillConfirm.gameObject.SetActive(true);
					refillConfirm.Init(delegate(ConfirmGemsPurchaseControl.DialogResult result)
					{
						if (result == ConfirmGemsPurchaseControl.DialogResult.Confirm)
						{
							// Disabled before sending. OnRefillResponse detaches itself and calls
							// UpdateUI to redraw the stored amount.
							refillButton.interactable = false;
							_command.onServerResponseEvent += OnRefillResponse;
							_command.Send("command", "RefillResource", "resource", componentInfo.resource.Uid, "amount",
							              refillQty, "gemsPrediction", gemPrice);
							refillConfirm.gameObject.SetActive(false);
						}
					});
				}
				else
				{
					PopupUtils.MissingGemsShow(false);
				}
			}
			else
			{
				Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("warning_resource_refill_bin_too_small", true), InfoPanel.MessageType.Error);
			}

		}


		void OnRefillResponse()
		{
			_command.onServerResponseEvent -= OnRefillResponse;
			UpdateUI();
		}

		void OnCraft()
		{
			ViewInventory vInventory = Game.instance.views.GetView<ViewInventory>();

			if (vInventory != null)
			{
				WindowManager.instance.RemoveCurrentFullScreenWindow();

				vInventory.CraftItem(_ii, false, false);
			}
		}

		void OnTrade()
		{
			// The popup opens at once and is filled by OnGetItem when the server replies. Its exit
			// handler notifies the parent and redraws only when the trade changed something.
			_tradeControl = Control.Clone<TradeConfirmation>(tradePrefab);
			_tradeControl.onExit += (bool hasChanged) => {
				if( hasChanged )
				{
					Utils.Fire(inventoryHasChanged);
					UpdateUI();
				}
			};
			WindowManager.instance.SetPopupWindow(_tradeControl);

			var gameEventDispatcher = Game.instance.serverEventDispatcher;
			gameEventDispatcher.AddListener<GetTradeItemEvent>(OnGetItem, NetworkEventDispatcher.Priority.Normal);
			// Stays disabled until OnGetItem handles the reply.
			tradeButton.interactable = false;
			_command.Send("command", "GetTradeItem", "itemUid", componentInfo.iData.uid, "itemQuality", componentInfo.quality, "tradeType", "offer");
		}

		void OnGetItem(object sender, NetworkEventDispatcher.EventArgs args)
		{
			// A reply that arrives after OnDestroy has cleared the popup reference is ignored.
			if (_tradeControl == null)
			{
				return;
			}
			Game.instance.serverEventDispatcher.RemoveListener<GetTradeItemEvent>(OnGetItem);
			tradeButton.interactable = true;
			Dictionary<string, object> item = (args.evt as GetTradeItemEvent).item;
			TradeItemData data = new TradeItemData();
			data.UpdateFrom(item);
			_tradeControl.data = data;
		}

		void OnQuest(){
			// Acts only when the user can enter the tavern and the views report idle.
			if( Game.instance.user.CanGoInTavern() && Game.instance.views.IsIdle() ){
				WindowManager.instance.DestroyAll();
				ViewInventory vInventory = Game.instance.views.GetView<ViewInventory>();
				if (vInventory != null){
					vInventory.ViewClose();
				}
				// Subscribed before the transition, so OpenAdventure runs once the tavern view has
				// loaded.
				Game.instance.views.onViewLoaded += OpenAdventure;
				Game.instance.gameMachine.TransitionTo<StateTavern>();
				Game.instance.soundManager.PlaySound(eSoundId.eSFX_GoTavern, null);
			}
		}

		void OpenAdventure(){
			// Unsubscribes first, so it handles only one view load.
			Game.instance.views.onViewLoaded -= OpenAdventure;
			Quest activeQuest = null;
			// Looks for the first quest whose uid is empty, and only then opens ViewQuest with the
			// adventure chosen in OnUpdateUI.
			foreach( var quest in Game.instance.user.Quests ){
				if( string.IsNullOrEmpty(quest.Uid.value) ){
					activeQuest = quest;
					break;
				}
			}
			if( activeQuest != null ){
				var view = Game.instance.views.ViewCreate<ViewQuest>();
				view.adventureData = _adventureData;
				view.ViewShow();
			}
		}
	}
}
