/*
 * Drives a row of inventory filter toggles. RefreshFilters sets the icons of the two fixed buttons
 * for the current mode and enables or disables each type toggle based on the restriction list, the
 * mode and the user's inventory. It then selects a starting toggle. In Craft and Inventory modes
 * that start is restored from a per-user, per-mode value in gameCookie, which
 * OnSelectedFilterChange writes back on each change before firing RefreshCallback. Start
 * subscribes to toggleGroup and refreshes unless a caller already has, and OnDestroy unsubscribes.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Linq;
using System.Collections.Generic;

namespace Bellanor
{
	public class InventoryFiltersControl : Control
	{
		/// <summary>
		/// Fallback selection whenever no saved filter applies.
		/// </summary>
		public ButtonToggleController allOrRecentBtn;
		public ButtonToggleController favOrChestBtn;
		public ButtonsToggleController toggleGroup;
		
		public InventoryControl.Mode mode { get; set; }
		public Visitor visitor { get; set; }
		/// <summary>
		/// Comma-separated type names. When it is non-empty, it replaces the mode rules for type
		/// toggles, and entries are compared exactly as split, with no trimming.
		/// </summary>
		public string restriction;
	    
	    /// <summary>
	    /// Set by RefreshFilters so that Start skips a second refresh when a caller already
	    /// refreshed, for example right after setting mode.
	    /// </summary>
	    private bool _hasBeenInit;

		public Action RefreshCallback;

		public string currentFilter { get { return toggleGroup.selected.userData; } }

		protected override void Start()
		{
			base.Start();
            // Paired with the removal in OnDestroy so the handler never outlives this control.
            toggleGroup.OnChange += OnSelectedFilterChange;
            if (!_hasBeenInit)
			    RefreshFilters();
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();
			toggleGroup.OnChange -= OnSelectedFilterChange;
		}

		void OnSelectedFilterChange()
		{
            // Only Craft and Inventory modes keep a saved filter; the same key format is read
            // back in RefreshFilters.
            if (mode == InventoryControl.Mode.Craft || mode == InventoryControl.Mode.Inventory)
			{
				Game.instance.gameCookie.SetString(Game.instance.user.Id + ":" + "InventoryFilter:" + mode, currentFilter);
				Game.instance.gameCookie.Flush();
			}
			// Fired on every change in every mode, not only in the modes that save.
			Utils.Fire(RefreshCallback);
		}		
		
		public void RefreshFilters()
		{
		    // Set first so that a later Start sees the filters as already built.
		    _hasBeenInit = true;
		    if (mode == InventoryControl.Mode.Craft)
			{
				allOrRecentBtn.GetComponent<InventoryFilterControl>().filterImage.sprite = Game.instance.assets.GetTexture("itemtype_recent");
				favOrChestBtn.GetComponent<InventoryFilterControl>().filterImage.sprite = Game.instance.assets.GetTexture("itemtype_fav");	
			}
            else if (mode == InventoryControl.Mode.Quest || mode == InventoryControl.Mode.QuestTrade)
			{
				allOrRecentBtn.GetComponent<InventoryFilterControl>().filterImage.sprite = Game.instance.assets.GetTexture("itemtype_all");
				// Quest modes have no second filter, so its icon is replaced with a blank texture.
				favOrChestBtn.GetComponent<InventoryFilterControl>().filterImage.sprite = Game.instance.assets.GetTexture("invisible");
			}
            else if (mode == InventoryControl.Mode.Trade)
			{
				allOrRecentBtn.GetComponent<InventoryFilterControl>().filterImage.sprite = Game.instance.assets.GetTexture("itemtype_recent");
				favOrChestBtn.GetComponent<InventoryFilterControl>().filterImage.sprite = Game.instance.assets.GetTexture("itemtype_ch");	
            }
            else if(mode == InventoryControl.Mode.Fusion)
			{
				allOrRecentBtn.GetComponent<InventoryFilterControl>().filterImage.sprite = Game.instance.assets.GetTexture("itemtype_all");
				favOrChestBtn.GetComponent<InventoryFilterControl>().filterImage.sprite = Game.instance.assets.GetTexture("itemtype_fav");	
			}
			else
			{
				allOrRecentBtn.GetComponent<InventoryFilterControl>().filterImage.sprite = Game.instance.assets.GetTexture("itemtype_all");
				favOrChestBtn.GetComponent<InventoryFilterControl>().filterImage.sprite = Game.instance.assets.GetTexture("itemtype_ch");	
			}
			
			var disciplines = Game.instance.user.CurrentDisciplines;

			foreach (var btg in toggleGroup.toggles)
			{
			    // The "all" and "fav" toggles are always enabled except "fav" in Quest mode.
			    // QuestTrade keeps "fav" enabled.
			    if (btg.userData == "all" || btg.userData == "fav")
			    {
			        btg.isEnabled = true;
			        if (mode == InventoryControl.Mode.Quest && btg.userData == "fav")
			            btg.isEnabled = false;
			    }
			    else
			    {
			        IEnumerable<string> restrictionTypes = null;
			        if (!string.IsNullOrEmpty(restriction))
			            restrictionTypes = restriction.Split(',');
			        if (restrictionTypes == null)
			        {
			            if (mode == InventoryControl.Mode.Craft)
			            {
			                var hide = Game.instance.settingsManager.craftVisionDisabled;
			                // In Craft mode a type is enabled only if some owned item of that
			                // type is craftable or has type "si"; with craft vision disabled the
			                // item must also match the user's current disciplines.
			                btg.isEnabled = Game.instance.user.Inventory.Count(x =>
			                    x.itemData.type == btg.userData && (x.CanCraft || x.itemData.type == "si") &&
			                    (hide ? x.HaveDisciplines(disciplines, false) : true)) > 0;
			            }
			            else if (mode == InventoryControl.Mode.Visitor)
			            {
			                // Visitor mode enables a type only if the customer accepts it and the
			                // user holds at least one item of that type with a quantity above
			                // zero.
			                btg.isEnabled = visitor.Customer.CanUseItemType(btg.userData) &&
			                                Game.instance.user.InventoryProxy.Count(x => x.Quantity > 0 && x.ItemData.type == btg.userData) > 0;
			            }
			            else
			            {
			                btg.isEnabled = true;
			            }
			        }
			        else
			        {
			            // Enabled only when the toggle's userData appears in the split list. For
			            // example, "a,b" enables toggles "a" and "b" and disables all the others.
			            btg.isEnabled = restrictionTypes.SingleOrDefault(x => x == btg.userData) != null;
			        }
			    }
			}

			// True when at least one owned item is both craftable and a favourite. This is checked
			// after the loop, so it overrides the earlier enabling of the fav button in Craft and
			// Fusion modes.
			var favBtnEnabled = Game.instance.user.Inventory.FirstOrDefault(x => x.CanCraft && x.IsFavorite) != null;

			if (!favBtnEnabled)
			{
                if (mode == InventoryControl.Mode.Craft || mode == InventoryControl.Mode.Fusion)
				    favOrChestBtn.isEnabled = false;
			}

            if (mode == InventoryControl.Mode.Craft || mode == InventoryControl.Mode.Inventory)
            {
                var cookieFilter = Game.instance.gameCookie.GetString(Game.instance.user.Id + ":" + "InventoryFilter:" + mode, string.Empty);
                // A saved "fav" is honoured only when favBtnEnabled is true. A saved "fav" with no
                // craftable favourite falls back to allOrRecentBtn, as does an empty value.
                if (!string.IsNullOrEmpty(cookieFilter) && (cookieFilter != "fav" || (cookieFilter == "fav" && favBtnEnabled)))
                {
                    var cookieBtg = toggleGroup.toggles.SingleOrDefault(x => x.userData == cookieFilter);
                    // A saved value that no longer matches any toggle also falls back to
                    // allOrRecentBtn.
                    if (cookieBtg != null)
                        toggleGroup.OnToggle(cookieBtg);
                    else
                        toggleGroup.OnToggle(allOrRecentBtn);
                }
                else
                {
                    toggleGroup.OnToggle(allOrRecentBtn);
                }
            }
            else
                toggleGroup.OnToggle(allOrRecentBtn);
		}
		
	}
}
