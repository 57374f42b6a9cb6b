/*
 * Draws one shopkeeper customization card in a selection list, with an Info object as its data.
 * Two static dictionaries are shared by all cards: the selected uid per family, and the card last
 * bound to each uid. Through these, choosing a card can find the previously chosen card of the
 * same family and redraw it. OnDataChanged seeds a family's selection from what is equipped, the
 * first time that family is seen. OnUpdateUI shows owned/equipped text or a gem price, the pressed
 * or raised card sprite, and either the item icon or a tinted colour icon. Clear resets the shared
 * state.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

namespace Bellanor
{
	public class DetailShopkeeperCustomizationControl : SelectableObjectControl
	{
		public ButtonController selectionButton;
		public ImageLoader itemImage;
		public Image colorBackground;
		public TMPro.TextMeshProUGUI contextText;
		public Image gemsIcon;
		public Image background;
		public Sprite cardUp;
		public Sprite cardDown;

		private static Dictionary<string, int> rm;
		private ServerCommand _command = new ServerCommand();

		/// <summary>
		/// Static, so selections survive across every card instance until Clear is called. A null
		/// value records that the family was deliberately deselected.
		/// </summary>
		private static Dictionary<string, string> _selectedCustomizations = new Dictionary<string, string>();
		private static Dictionary<string, DetailShopkeeperCustomizationControl> _loadedControls = new Dictionary<string, DetailShopkeeperCustomizationControl>();

		protected override void Initialize()
		{
			base.Initialize();

			// Any shopkeeper change redraws the card, keeping the owned and equipped labels
			// current.
			Game.instance.user.Shopkeeper.callbackContext.onChanges += OnShopkeeperChange;

			selectionButton.onClick.AddListener(OnSelection);
		}

		protected override void Shutdown()
		{
			base.Shutdown();
			data = null;
			
			Game.instance.user.Shopkeeper.callbackContext.onChanges -= OnShopkeeperChange;

			selectionButton.onClick.RemoveListener(OnSelection);
		}

		private void OnShopkeeperChange(object sender, CallbackArgs e)
		{
			UpdateUI();
		}

		private ShopkeeperCustomizationData cData
		{
			// Returns null when no data is bound. Otherwise it reads the customization from the
			// Info.
			get{ return  data != null ? (data as Info).customizationData : null; }
		}

		private Material ItemMaterial
		{
			get 
			{ 
				var info = data as Info;
                // Only colour parts have a material. It is looked up by colour table and then by
                // uid. An Invalid part colour yields null, which makes the card load the item's
                // own icon.
                if (info != null && info.partColor != ShopkeeperPartsContainer.PartColor.Invalid)
                {
                    return ShopkeeperPartsContainer.PartsColors[(data as Info).partColor][cData.uid].material;
                }
                else
                {
                    return null;
                } 
			}
		}

		protected override void OnDataChanged(object oldValue, object newValue)
		{
			if (data != null)
			{
				Info info = data as Info;
				// The pressed state is reset on every rebind. Only a family with no recorded
				// selection takes its pressed state from what the user currently has equipped.
				info.toggleDown = false; 
               
				if (cData != null)
				{
					// A later card bound to the same uid replaces the earlier entry, so redraws
					// reach the most recent card.
					_loadedControls[cData.uid] = this;
					if (!_selectedCustomizations.ContainsKey(cData.family))
					{
						info.toggleDown = Game.instance.user.Shopkeeper.IsCustomizationEquiped(cData);
						if (info.toggleDown)
						{
							_selectedCustomizations[cData.family] = cData.uid;
						}
					}
				}
			}
		}
		protected override void OnUpdateUI()
		{
			if (cData != null)
			{
				// An item counts as owned when unlocked or free. Otherwise the gem price doubles
				// below the item's level. For example, cost 50 at item level 10 with user level 7
				// shows 100.
				bool owns = Game.instance.user.Shopkeeper.IsCustomizationUnlocked(cData) || cData.cost == 0;
				bool equiped = Game.instance.user.Shopkeeper.IsCustomizationEquiped(cData);

				gemsIcon.gameObject.SetActive(false);
				if (owns)
				{
					contextText.text = equiped ? Game.instance.text.GetText("customization_equiped") : Game.instance.text.GetText("customization_owned");
				}
				else
				{
					var cost = cData.cost;
					if (Game.instance.user.Level < cData.level)
					{
						cost *= 2;
					}
					contextText.text = Utils.FormatNumber(cost);
					gemsIcon.gameObject.SetActive(true);
				}

                Info info = data as Info;
                // A recorded selection overrides the seeded state, so only the card whose uid
                // matches shows pressed. After a deselect, the recorded null leaves every card in
                // that family raised.
                if (_selectedCustomizations.ContainsKey(cData.family))
                {
                    info.toggleDown = _selectedCustomizations[cData.family] == cData.uid;
                }
					
                background.sprite = info.toggleDown ? cardDown : cardUp;

                // An empty uid has no image to show, so the icon is hidden.
                if (!string.IsNullOrEmpty(cData.uid))
                {
                    itemImage.gameObject.SetActive(true);
                    if (ItemMaterial == null)
                    {
                        itemImage.SetColor(Color.white);
                        itemImage.SetMaterial(null);
					
                        itemImage.LoadAsync(cData.uid);
                    }
                    else
                    {

                        itemImage.SetColor(ItemMaterial.color);
                        // Colour swatches reuse a generic icon per family, tinted by the material
                        // colour. Families not listed here load no new image.
                        switch(cData.family)
                        {
                            case "color_skin":
                                {
                                    itemImage.LoadAsync("icon_skin_color");
                                }
                                break;
                            case "color_hair":
                                {
                                    itemImage.LoadAsync("icon_hair_color");
                                }
                                break;
                            case "color_shirt":
                                {
                                    itemImage.LoadAsync("icon_shirt");
                                }
                                break;
                            case "color_pants":
                                {
                                    itemImage.LoadAsync("icon_pants");
                                }
                                break;
                            case "color_eyes":
                                {
                                    itemImage.LoadAsync("icon_eye_color");
                                }
                                break;
                        } 
                        itemImage.SetMaterial(ItemMaterial);
                    }
                }
                else
                {
                    itemImage.gameObject.SetActive(false);
                }
			}
		}

		/// <summary>
		/// A pressed card is released: an equipped item is unequipped on the server, the part is
		/// removed from the preview, and the family is recorded as empty. An unpressed card becomes
		/// the family's selection, and the previously selected card is redrawn so it shows raised.
		/// </summary>
		private void OnSelection()
		{
			var info = data as Info;
			if (info != null && info.toggleDown)
			{
				if (cData != null)
				{
					if (Game.instance.user.Shopkeeper.IsCustomizationEquiped(cData))
					{
						_command.Send("command", "UnequipShopkeeperCustomization", "family", cData.family);
					}
				}
				info.shopkeeperPartsContainer.UnEquipPart(cData);
				_selectedCustomizations[cData.family] = null;
			}
			else if (cData != null) {
                
				DetailShopkeeperCustomizationControl otherControl = null;
				if (_selectedCustomizations.ContainsKey(cData.family))
				{
					var selectedUid = _selectedCustomizations[cData.family];
					if (selectedUid != null && _loadedControls.ContainsKey(selectedUid))
					{
						otherControl = _loadedControls[selectedUid];
					}
				}
				_selectedCustomizations[cData.family] = cData.uid;

				if (otherControl != null)
				{
					otherControl.UpdateUI();
				}
			}

			// Flips the pressed state for both branches, then marks this card as the selected list
			// entry.
			info.toggleDown = !info.toggleDown;
			selected = true;
		}

		/// <summary>
		/// Empties both shared dictionaries. Without this, selections and card references from an
		/// earlier list would carry into the next one.
		/// </summary>
		public static void Clear()
		{
			_selectedCustomizations.Clear();
			_loadedControls.Clear();
		}

		/// <summary>
		/// Data bound to a card: the customization, its colour part kind and the preview container.
		/// toggleDown is the pressed state, which the card itself mutates.
		/// </summary>
		public class Info
		{
			public ShopkeeperPartsContainer.PartColor partColor;
			public ShopkeeperCustomizationData customizationData;
			public ShopkeeperPartsContainer shopkeeperPartsContainer;
			public bool toggleDown;

			public Info(ShopkeeperCustomizationData customizationData,
				        ShopkeeperPartsContainer.PartColor partColor, 
					    ShopkeeperPartsContainer shopkeeper)
			{
				this.customizationData = customizationData;
				this.partColor = partColor;
				this.shopkeeperPartsContainer = shopkeeper;
			}
		}
	}
}
