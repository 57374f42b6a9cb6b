/*
 * Sets the banner title from the inventory mode: crafting and trade have their own localized
 * titles, and any other mode shows the inventory title.
 */
using UnityEngine;
using TMPro;

namespace Bellanor
{
	public class InventoryBannerControl : Control {

		public TextMeshProUGUI topText;

		public InventoryControl.Mode mode{
			set{
				if(value == InventoryControl.Mode.Craft){
					topText.text = Utils.FormatTitle(Game.instance.text.GetText("crafting_title"));
				}
				else if(value == InventoryControl.Mode.Trade){
					topText.text = Utils.FormatTitle(Game.instance.text.GetText("trade_title"));
				}
				else {
					topText.text = Utils.FormatTitle(Game.instance.text.GetText("inventory_title"));
				}
			}
		}
	}
}
