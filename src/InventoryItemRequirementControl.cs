/*
 * Shows one crafting requirement as an icon and a number. The requirement is either a resource
 * amount or an item at a given quality and quantity. When applyColor is set and the user holds too
 * little, the number is tinted with the missing material. UpdateUI runs once from Start, and the
 * properties carry no change hook, so callers that change mode or the requirement fields
 * afterwards must call UpdateUI again.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using Bellanor;
using TMPro;

namespace Bellanor {
	public class InventoryItemRequirementControl : Control {

		public enum Mode { Resource, Item }

		public Mode mode { get; set; }

		public Image resourceImage;
		public ItemControl itemPrefab;
		public RectTransform itemContent;
		ItemControl _itemControl;

		public bool applyColor { get; set; }

		public KeyValuePair<string, long> resourceDetail { get; set; }

		public string itemUid { get; set; }
		public long itemQuality { get; set; }


		public long itemQuantity { get; set; }

		public TextMeshProUGUI text;
		public Material normalText;
		public Material missingText;

		#region Control

		protected override void Start(){
			base.Start ();

			UpdateUI ();
		}

		protected override void OnDestroy(){
			base.OnDestroy ();
		}

		#endregion

		public void UpdateUI()
		{
			// The ItemControl is cloned on the first update and reused afterwards, so repeated
			// UpdateUI calls don't stack extra icons under itemContent.
			if (_itemControl == null)
			{
				_itemControl = Clone<ItemControl>(itemPrefab);
				_itemControl.SetParent(itemContent);
			}
			_itemControl.size = ItemControl.Size.Icon;
			if (mode == Mode.Resource)
			{
				_itemControl.data = null;
				resourceImage.gameObject.SetActive(true);
				resourceImage.sprite = Game.instance.assets.GetTexture(resourceDetail.Key);
				var resource = Game.instance.user.FindResourceByUid(resourceDetail.Key);
				// A resource counts as missing when it isn't found or its stored amount is below
				// the required value, e.g. 3 stored against 5 required.
				text.fontSharedMaterial = ((resource == null || resource.Stored < resourceDetail.Value) && applyColor) ? missingText : normalText;
				text.text = resourceDetail.Value.ToString();
			}
			else
			{
				resourceImage.gameObject.SetActive(false);
				var invItemProx = Game.instance.user.FindInventoryItemProxyByUid(itemUid, itemQuality);
				// If the user owns the item at this quality, the proxy is shown and carries its
				// own quality; otherwise the catalog item is shown with itemQuality applied
				// explicitly.
				if (invItemProx != null) _itemControl.data = invItemProx;
				else
				{
					var item = Game.instance.data.FindItem(itemUid);
					_itemControl.data = item;
					_itemControl.quality = System.Convert.ToInt32(itemQuality);
				}
				
				// A null proxy always counts as missing; otherwise the owned total at itemQuality
				// is compared with itemQuantity.
				text.fontSharedMaterial = ((invItemProx == null || invItemProx.InventoryItem.TotalQuantity(itemQuality) < itemQuantity) && applyColor) ? missingText : normalText;
				text.text = itemQuantity.ToString();
			}
		}
	}

}
