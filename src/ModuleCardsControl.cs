/*
 * Builds the list of module cards for the module menu. RefreshItems reads the selected filter
 * through moduleControl, then gathers either catalogue module data or the user's own modules in
 * limbo. It filters that set, sorts it with Quicksort using a comparison picked through
 * _filterType, and adds each entry to listView. Selecting a card in listView is passed on through
 * onModuleCardSelected. moduleControl must be assigned before RefreshItems runs, because
 * currentFilter reads through it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Bellanor.BitFab.Requests;
using Bellanor.BitFab.Responses;
using Bellanor.BitFab.Networking;
using UnityEngine.UI;

namespace Bellanor
{
	public class ModuleCardsControl : Control
	{
		public ListView listView;
		
		public System.Action<object> onModuleCardSelected;
		
		/// <summary>
		/// Reads through moduleControl on every access, so it throws while moduleControl is still
		/// unassigned.
		/// </summary>
		string currentFilter { get { return moduleControl.moduleFilters.currentFilter; } }
		
		/// <summary>
		/// Chooses which tie-break FilterBySoldOut applies once sold-out status is equal.
		/// </summary>
		enum FilterType
		{
			resource,
			levelRequirement,
			discipline,
			level,
		}
		/// <summary>
		/// Set by RefreshItems just before sorting and read by FilterBySoldOut during the sort, so
		/// it must be set before Quicksort is called.
		/// </summary>
		FilterType _filterType = FilterType.resource;
		
		public ModuleControl moduleControl { get; set; }
		
		#region Unity events
		
		protected override void Start()
		{
			base.Start();

			// The list is filled before the selection handler is attached, so adding items here
			// cannot fire onModuleCardSelected.
			RefreshItems();
			
			listView.onObjectSelected += OnSelectedObjectChange;
		}
		
		protected override void OnDestroy()
		{
			base.OnDestroy();
			
			listView.onObjectSelected -= OnSelectedObjectChange;
		}
		
		#endregion
		
		
		/// <summary>
		/// Clears the list and rebuilds it from scratch; called from Start and again by
		/// ModuleControl whenever the filter changes.
		/// </summary>
		public void RefreshItems()
		{
			listView.DeleteAll();
			
			var user = Game.instance.user;
			// Scrolling is only ever disabled here, never enabled again.
			if (!user.CanScrollModules()) {
				listView.DisableScroll();
			}
			
			if (currentFilter != ModuleFiltersControl.T_LIMBO)
			{
				var modules = new List<ModuleData>();

				// A forced purchase replaces the whole catalogue with that single module, and none
				// of the filter cases below are applied to it.
				if (Game.instance.user.ForcedModuleToBuy != null) {
					var fm = Game.instance.data.FindModule(Game.instance.user.ForcedModuleToBuy, 1);
					modules.Add(fm);
				}
				else {
					// Takes the first entry of each list in the Modules dictionary, giving one
					// card per key.
					foreach(var kvp in Game.instance.data.Modules) {
						modules.Add(kvp.Value[0]);
					}

					var userLevel = Game.instance.user.Level;

					// Every case keeps only modules with maximum > 0. The floor, object, wall and
					// exterior cases also require a matching type, Appeal speciality and userLevel
					// >= levelRequirement. A filter value with no case leaves the list unfiltered.
					switch(currentFilter)
					{
						case ModuleFiltersControl.T_RESOURCES:
							modules = modules.Where(x => Game.instance.data.FindModuleSpeciality(x).speciality == ModuleSpecialityData.Speciality.Resource && x.maximum > 0).ToList();
							break;

						case ModuleFiltersControl.T_FLOOR:
							modules = modules.Where(x => x.type == ModuleFiltersControl.T_FLOOR && userLevel >= x.levelRequirement && Game.instance.data.FindModuleSpeciality(x).speciality == ModuleSpecialityData.Speciality.Appeal && x.maximum > 0).ToList();
							break;

						case ModuleFiltersControl.T_OBJECT:
							modules = modules.Where(x => x.type == ModuleFiltersControl.T_OBJECT && userLevel >= x.levelRequirement && Game.instance.data.FindModuleSpeciality(x).speciality == ModuleSpecialityData.Speciality.Appeal && x.maximum > 0).ToList();
							break;

						case ModuleFiltersControl.T_WALL:
							modules = modules.Where(x => x.type == ModuleFiltersControl.T_WALL && userLevel >= x.levelRequirement && Game.instance.data.FindModuleSpeciality(x).speciality == ModuleSpecialityData.Speciality.Appeal && x.maximum > 0).ToList();
							break;

						case ModuleFiltersControl.T_EXTERIOR:
							modules = modules.Where(x => x.type == ModuleFiltersControl.T_EXTERIOR && userLevel >= x.levelRequirement && Game.instance.data.FindModuleSpeciality(x).speciality == ModuleSpecialityData.Speciality.Appeal && x.maximum > 0).ToList();
							break;

						case ModuleFiltersControl.T_RACKS:
							// Racks are EnergyBonus modules, kept only when the user has a recipe
							// for the speciality's uid.
							modules = modules.Where(x => Game.instance.data.FindModuleSpeciality(x).speciality == ModuleSpecialityData.Speciality.EnergyBonus && x.maximum > 0 && user.HasRecipeForItemType(Game.instance.data.FindModuleSpeciality(x).specialityUid)).ToList();
							break;
							
						case ModuleFiltersControl.T_STORAGE:
							modules = modules.Where(x => Game.instance.data.FindModuleSpeciality(x).speciality == ModuleSpecialityData.Speciality.Storage && x.maximum > 0).ToList();
							break;

						case ModuleFiltersControl.T_WORKSTATIONS:
							modules = modules.Where(x => (Game.instance.data.FindModuleSpeciality(x).speciality == ModuleSpecialityData.Speciality.Fusion
														 || Game.instance.data.FindModuleSpeciality(x).speciality == ModuleSpecialityData.Speciality.Discipline)
														 && x.maximum > 0).ToList();
							break;
					}
				}
				
				var scrollingModules = modules.ToArray();
				
				// For example, T_RESOURCES sorts by resourceIndex and T_WORKSTATIONS by
				// discipline; storage, racks and every decoration filter fall to levelRequirement.
				if (currentFilter == ModuleFiltersControl.T_RESOURCES)
					_filterType = FilterType.resource;
				else if (currentFilter != ModuleFiltersControl.T_WORKSTATIONS)
					_filterType = FilterType.levelRequirement;
				else
					_filterType = FilterType.discipline;
				
				scrollingModules.Quicksort(FilterBySoldOut);
				
				foreach(var module in scrollingModules)
					listView.AddItem(module);
			}
			else
			{
				// Limbo shows the user's own Module instances with inLimbo set, not catalogue
				// data, so it uses its own comparison.
				var modules = Game.instance.user.Modules.Where(x => x.inLimbo).ToArray();
				
				modules.Quicksort(FilterByLimbo);
				
				foreach(var module in modules)
					listView.AddItem(module);
			}
		}
		
		/// <summary>
		/// Two resource modules are ordered by resourceIndex; any other pair is ordered by
		/// speciality.
		/// </summary>
		int FilterByLimbo(object a, object b)
		{
			var moduleA = a as Module;
			var moduleB = b as Module;
			
			if (moduleA.speciality.speciality == ModuleSpecialityData.Speciality.Resource && moduleB.speciality.speciality == ModuleSpecialityData.Speciality.Resource) {
				return FilterByResource(a, b);
			}
			else {
				return FilterBySpeciality(a, b);
			}
		}
		/// <summary>
		/// Orders by the speciality enum's declared order, and by Data.uid within the same
		/// speciality.
		/// </summary>
		int FilterBySpeciality(object a, object b)
		{
			var moduleA = a as Module;
			var moduleB = b as Module;
			
			if (moduleA.speciality.speciality == moduleB.speciality.speciality)
				return moduleA.Data.uid.CompareTo(moduleB.Data.uid);

			return moduleA.speciality.speciality.CompareTo(moduleB.speciality.speciality);
		}
		/// <summary>
		/// Modules with fusionMax &gt; 0 sort after those with none. For example, A with 2 and B
		/// with 0 returns 1. Next, modules whose discipline has an unlocked worker come first, and
		/// ties fall back to disciplineIndex.
		/// </summary>
		int FilterByDiscipline(object a, object b)
		{
			var moduleA = a as ModuleData;
			var moduleB = b as ModuleData;
			
			if (moduleA.fusionMax > 0 && moduleB.fusionMax == 0)
				return 1;
			if (moduleA.fusionMax == 0 && moduleB.fusionMax > 0)
				return -1;
			
			bool aAreWorkersPresent = Game.instance.user.HasUnlockedWorkerWithSpeciality(moduleA.DisciplineUid);
			bool bAreWorkersPresent = Game.instance.user.HasUnlockedWorkerWithSpeciality(moduleB.DisciplineUid);
			
			if (aAreWorkersPresent && !bAreWorkersPresent)
				return -1;
			if (!aAreWorkersPresent && bAreWorkersPresent)
				return 1;

			return moduleA.disciplineIndex.CompareTo(moduleB.disciplineIndex);
		}
		/// <summary>
		/// Sorts in ascending levelRequirement, with equal requirements ordered by level.
		/// </summary>
		int FilterByLevelRequirement(object a, object b)
		{
			var moduleA = a as ModuleData;
			var moduleB = b as ModuleData;
			
			if (moduleA.levelRequirement > moduleB.levelRequirement)
				return 1;
			if (moduleA.levelRequirement < moduleB.levelRequirement)
				return -1;
			return FilterByLevel(a, b);
		}
		int FilterByLevel(object a, object b)
		{
			var lockA = a as ModuleData;
			var lockB = b as ModuleData;
			
			return lockA.level.CompareTo(lockB.level);
		}
		/// <summary>
		/// Accepts either two Module instances or two ModuleData entries and compares resourceIndex
		/// in both cases.
		/// </summary>
		int FilterByResource(object a, object b)
		{
			if (a is Module && b is Module) {
				var moduleA = a as Module;
				var moduleB = b as Module;
				return moduleA.Data.resourceIndex.CompareTo(moduleB.Data.resourceIndex);
			}
			
			var modDataA = a as ModuleData;
			var modDataB = b as ModuleData;
			return modDataA.resourceIndex.CompareTo(modDataB.resourceIndex);
		}

		/// <summary>
		/// A module counts as sold out when the user owns exactly maximum modules of its family.
		/// Sold-out entries sort after available ones. For example, with maximum 3, owning 3 of A's
		/// family and 1 of B's returns 1. If both or neither are sold out, the _filterType
		/// tie-break decides.
		/// </summary>
		int FilterBySoldOut(object a, object b)
		{
			if (a is Module && b is Module) {
				var moduleA = a as Module;
				var moduleB = b as Module;
				if (Game.instance.user.Modules.Count(x => x.Family == moduleA.Data.family) == moduleA.Data.maximum
					&& Game.instance.user.Modules.Count(x => x.Family == moduleB.Data.family) != moduleB.Data.maximum) {
					return 1;
				}
				if (Game.instance.user.Modules.Count(x => x.Family == moduleA.Data.family) != moduleA.Data.maximum
					&& Game.instance.user.Modules.Count(x => x.Family == moduleB.Data.family) == moduleB.Data.maximum) {
					return -1;
				}

				if (_filterType == FilterType.resource) {
					return FilterByResource(a, b);
				}
				if (_filterType == FilterType.level) {
					return FilterByLevel(a, b);
				}
				if (_filterType == FilterType.discipline) {
					return FilterByDiscipline(a, b);
				}
				if (_filterType == FilterType.levelRequirement) {
					return FilterByLevelRequirement(a, b);
				}
			}

			// The catalogue list built by RefreshItems holds ModuleData, so this path handles the
			// non-limbo lists.
			var modA = a as ModuleData;
			var modB = b as ModuleData;
			
			if (Game.instance.user.Modules.Count(x => x.Family == modA.family) == modA.maximum
				&& Game.instance.user.Modules.Count(x => x.Family == modB.family) != modB.maximum) {
				return 1;
			}
			if (Game.instance.user.Modules.Count(x => x.Family == modA.family) != modA.maximum
				&& Game.instance.user.Modules.Count(x => x.Family == modB.family) == modB.maximum) {
				return -1;
			}

			if (_filterType == FilterType.resource) {
				return FilterByResource(a, b);
			}
			if (_filterType == FilterType.level) {
				return FilterByLevel(a, b);
			}
			if (_filterType == FilterType.discipline) {
				return FilterByDiscipline(a, b);
			}
			if (_filterType == FilterType.levelRequirement) {
				return FilterByLevelRequirement(a, b);
			}
			
			return 0;
		}
		
		/// <summary>
		/// Forwards the list's current selection, which may be a ModuleData or a Module depending
		/// on the filter.
		/// </summary>
		void OnSelectedObjectChange()
		{
			if (onModuleCardSelected != null)
				Utils.Fire(onModuleCardSelected, listView.SelectedObject);
		}
	}
}
