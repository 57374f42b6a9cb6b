/*
 * Shows what an item gained when it levelled up, then applies the new item data. Init finds the
 * inventory item by the uid in the message and enters UnlockEventState. That state reads the
 * item's current unlock and builds an item popup matching the unlock type. It then waits for the
 * popup's close callback and, on leaving, updates the item from the message. Recipe unlocks and
 * items with no unlock skip the popup.
 */
using System;
using System.Collections.Generic;
using Bellanor;
using Bellanor.Logic;
using UnityEngine;

namespace Bellanor
{
	[NetworkEventMetaData()]
	public class ItemLevelUpEvent : SequentialNetworkEvent
	{
		public ItemLevelUpEvent ()
		{
		}

		[NetworkEventAttributeAlias("inventoryItem")]
		public Dictionary<string, object> inventoryItem;

		public class UnlockEventState : State {

			public UnlockEventState(InventoryItem ii, Dictionary<string, object> data)
			{
				_ii = ii;
				_data = data;
			}

			protected override void TransitionIn (State previous)
			{
				base.TransitionIn (previous);
				
				ItemUnlockData unlock = _ii.currentUnlock;

				// A null unlock or a Recipe unlock sets the exit flag at once, so Update stops on
				// its first call and no popup is shown.
				if(unlock != null && unlock.type != ItemUnlockData.Type.Recipe)
				{
					SetUnlockPopup(unlock);
				}
				else
				{
					_exitPopup = true;
				}
			}
			
			protected override State.Result Update ()
			{
				if(_exitPopup)
				{
					return State.Result.Stop;
				}
				return State.Result.Continue;
			}
			
			protected override void TransitionOut (State next)
			{
				base.TransitionOut (next);
				// The item is updated only when the state is left, so the popup is built from the
				// item's values before this level-up, such as MinQuality.
				_ii.UpdateFrom(_data);
			}

			private void SetUnlockPopup(ItemUnlockData unlock)
			{
				_popupControl = WindowManager.instance.PopupsControls.ItemPopupControl.Clone();
				// The description starts empty; only the Quality and Power branches fill it.
				_popupControl.description.text = string.Empty;

				if(unlock.type == ItemUnlockData.Type.Time)
				{
					_popupControl.topTitle.text = Game.instance.text.GetText("item_level_up_time_description").ToUpper();
					// Example: a Time unlock with bonus 10 shows "-10%", while a Price unlock with
					// bonus 10 shows "+10%".
					_popupControl.bonus.text = "-" + unlock.bonus + "%";
					_popupControl.bonus.fontSharedMaterial = _popupControl.qualityMaterials[1];
					_popupControl.bonus.alignment = TMPro.TextAlignmentOptions.Left;
					_popupControl.bonusImage.LoadAsync("icon_time");
					_popupControl.bonusImageLayout.transform.localScale = new Vector3(125f, 125f, 1f);
				}
				else if( unlock.type == ItemUnlockData.Type.Price)
				{
					_popupControl.topTitle.text = Game.instance.text.GetText("item_level_up_price_description").ToUpper();
					_popupControl.bonus.text = "+" + unlock.bonus + "%";
					_popupControl.bonus.fontSharedMaterial = _popupControl.qualityMaterials[1];
					_popupControl.bonus.alignment = TMPro.TextAlignmentOptions.Left;
					_popupControl.bonusImage.LoadAsync("icon_coin");
					_popupControl.bonusImageLayout.transform.localScale = new Vector3(70f, 70f, 1f);
				}
				else if( unlock.type == ItemUnlockData.Type.Quality)
				{
					_popupControl.topTitle.text = Game.instance.text.GetText("item_level_up_quality_description").ToUpper();
					_popupControl.description.text = Game.instance.text.GetText("item_level_up_quality_description2");
					_popupControl.bonus.text = Game.instance.data.GetText("item_quality_" + unlock.bonus);
					// A quality unlock shows the next quality tier: MinQuality 2 picks material 3,
					// and Init below is also given MinQuality + 1 for this type.
					_popupControl.bonus.fontSharedMaterial = _popupControl.qualityMaterials[_ii.MinQuality + 1];
					_popupControl.bonus.alignment = TMPro.TextAlignmentOptions.Center;
					_popupControl.bonusImage.GetComponentInParent<RectTransform>().gameObject.SetActive(false);
				}
				else if(unlock.type == ItemUnlockData.Type.Resource)
				{
					_popupControl.topTitle.text = Game.instance.text.GetText("item_level_up_resource_description").ToUpper();
					_popupControl.bonus.fontSharedMaterial = _popupControl.qualityMaterials[1];
					// The resource bonus is shown negated, so a bonusQuantity of 3 reads "-3".
					_popupControl.bonus.text = (-unlock.bonusQuantity).ToString();
					_popupControl.bonus.alignment = TMPro.TextAlignmentOptions.Left;
					_popupControl.bonusImageLayout.transform.localScale = new Vector3(100f, 100f, 1f);
					
					// A bonus that is not a key of the item table is loaded as an image name;
					// otherwise a small item control for that item is placed in the image slot.
					if(!Game.instance.data.items.ContainsKey(unlock.bonus))
					{
						_popupControl.bonusImage.LoadAsync(unlock.bonus);
					}
					else
					{
						var componentInParent = _popupControl.bonusImage.GetComponentInParent<UnityEngine.UI.LayoutElement>();
						componentInParent.preferredHeight = 100f;
						componentInParent.preferredWidth = 100f;
						var itemControl = _popupControl.itemPrefab.Clone();
						itemControl.fxSize = ItemControl.FxSize.Small;
						itemControl.SetParent(componentInParent.GetComponent<RectTransform>());
						var itemData =  Game.instance.data.Items[unlock.bonus];
						// The shown quality is i1q when the bonus item's uid equals item1 of this
						// item's data, otherwise i2q.
						itemControl.quality = _ii.itemData.item1 == itemData.uid  ? _ii.itemData.i1q : _ii.itemData.i2q;
						itemControl.data = itemData;
					}
				}
				else if(unlock.type == ItemUnlockData.Type.Power)
				{
					// Every customer for which HasRequiredItem returns true for this item and
					// bonusQuantity has its hero powers reset.
					foreach(Customer customer in Game.instance.user.Customers)
					{
						if(customer.HasRequiredItem(_ii.Uid, unlock.bonusQuantity))
						{
							customer.ResetHeroPowers();
						}
					}

					// A trailing digit picks the shield and is replaced by 1 in the image name.
					// Example: bonus "power3" loads image "power1" with the gold shield. A bonus
					// with no trailing digit loads as is, with the blue shield. Digits other than
					// 1, 2 or 3 load no shield image.
					string lastChar = unlock.bonus.Substring(unlock.bonus.Length - 1);
					int  number = 0;
					bool isNumeric = int.TryParse(lastChar, out number);
					_popupControl.bonusImage.LoadAsync(isNumeric ? unlock.bonus.Substring(0, unlock.bonus.Length - 1) + "1" : unlock.bonus);
					_popupControl.bonusImageLayout.transform.localScale = new Vector3(70f, 70f, 1f);
					_popupControl.shieldImage.gameObject.SetActive(true);
					_popupControl.bonusTextLayout.gameObject.SetActive(false);

					if(isNumeric)
					{
						switch(number)
						{
						case 1:
							_popupControl.shieldImage.LoadAsync("bronze_shield");
							break;
						case 2:
							_popupControl.shieldImage.LoadAsync("silver_shield");
							break;
						case 3:
							_popupControl.shieldImage.LoadAsync("gold_shield");
							break;
						}
					}
					else
					{
						_popupControl.shieldImage.LoadAsync("blue_shield");
					}

					// bonusQuantity indexes the glow colors and also names the quality shown in
					// the description.
					_popupControl.shieldImageGlow.color = _popupControl.shieldGlowColors[unlock.bonusQuantity];
					_popupControl.topTitle.text = Game.instance.text.GetText("item_level_up_power_description").ToUpper();
					 _popupControl.description.text = Game.instance.text.GetText("item_level_up_power_description2").Fmt(Game.instance.text.GetText("item_quality_" + unlock.bonusQuantity), Game.instance.text.GetPowerName(unlock.bonus)).ToUpper();;
				}

				_popupControl.Init(_ii.itemData, unlock.type == ItemUnlockData.Type.Quality ?  _ii.MinQuality + 1 : _ii.MinQuality, delegate{
					_exitPopup = true;
				});
				WindowManager.instance.SetPopupWindow(_popupControl);
			}

			private bool _exitPopup;
			private InventoryItem _ii;
			private Dictionary<string, object> _data;
			private ItemPopupControl _popupControl;
		};

		protected override void Init ()
		{
			base.Init ();
            // The message's inventoryItem dictionary supplies both the uid to look up and the data
            // applied later, when the state exits.
            InventoryItem inventoryItemChanged = Game.instance.user.FindInventoryItemByUid(inventoryItem["uid"] as string);
			gameMachine.TransitionTo(new ItemLevelUpEvent.UnlockEventState(inventoryItemChanged, inventoryItem));
		}
	}
}
