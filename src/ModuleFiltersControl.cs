/*
 * Hosts the toggle group of module filters and the filter keys that ModuleCardsControl switches
 * on. The chosen filter is saved per user in gameCookie under "<userId>:ModulesFilter" and
 * restored by RefreshFilters, with a fallback to the first toggle. Each change fires
 * RefreshCallback.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Bellanor.BitFab.Requests;
using Bellanor.BitFab.Responses;

namespace Bellanor
{
	public class ModuleFiltersControl : Control
	{
		/// <summary>
		/// These values must match the toggles' userData. The floor, object, wall and exterior
		/// values are also compared directly against ModuleData.type.
		/// </summary>
		public const string T_WORKSTATIONS = "workstation";
		public const string T_RESOURCES = "resource";
		public const string T_STORAGE = "storage";
		public const string T_RACKS = "rack";

		public const string T_FLOOR = "floor";
		public const string T_OBJECT = "object";
		public const string T_WALL = "wall";
		public const string T_EXTERIOR = "exterior";

		public const string T_LIMBO = "limbo";

		public ButtonsToggleController toggleGroup;
	
		public string currentFilter { get { return toggleGroup.selected.userData; } }

		public System.Action RefreshCallback;

		#region Unity events

		protected override void Start()
		{
			base.Start();
			
			toggleGroup.OnChange += OnSelectedFilterChange;

			// Labels are assigned by index, so the group needs at least nine toggles in this
			// order.
			toggleGroup.toggles[0].text = Game.instance.text.GetText("modules", true);
			toggleGroup.toggles[1].text = Game.instance.text.GetText("resources", true);
			toggleGroup.toggles[2].text = Game.instance.text.GetText(T_STORAGE, true);
			toggleGroup.toggles[3].text = Game.instance.text.GetText("racks", true);
			toggleGroup.toggles[4].text = Game.instance.text.GetText("floordeco", true);
			toggleGroup.toggles[5].text = Game.instance.text.GetText("furnituredeco", true);
			toggleGroup.toggles[6].text = Game.instance.text.GetText("walldeco", true);
			toggleGroup.toggles[7].text = Game.instance.text.GetText("exteriordeco", true);
			toggleGroup.toggles[8].text = Game.instance.text.GetText(T_LIMBO, true);
			
			RefreshFilters();
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();
			
			toggleGroup.OnChange -= OnSelectedFilterChange;
		}

		#endregion
		void OnSelectedFilterChange()
		{
			// The choice is saved and flushed before the cards refresh, so it persists even if the
			// refresh fails.
			Game.instance.gameCookie.SetString(Game.instance.user.Id + ":ModulesFilter", currentFilter);
			Game.instance.gameCookie.Flush();

			Utils.Fire(RefreshCallback);
		}
		
		/// <summary>
		/// Enables every toggle, then selects the saved filter. A missing or unknown saved value
		/// selects toggle 0, and SingleOrDefault throws if two toggles share the same userData.
		/// </summary>
		public void RefreshFilters()
		{
			foreach(var t in toggleGroup.toggles) {
				t.isEnabled = true;
			}
			
			var cookieFilter = Game.instance.gameCookie.GetString(Game.instance.user.Id + ":ModulesFilter", string.Empty);
			if (!string.IsNullOrEmpty(cookieFilter)) {
				var toggle = toggleGroup.toggles.SingleOrDefault(x => x.userData == cookieFilter);
				if (toggle != null) {
					toggleGroup.OnToggle(toggle);
				}
				else {
					toggleGroup.OnToggle(toggleGroup.toggles[0]);
				}
			}
			else {
				toggleGroup.OnToggle(toggleGroup.toggles[0]);
			}
		}
	}
}
