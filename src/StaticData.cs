/*
 * Holds the game's static design tables and the lookup indexes derived from them. DeSerialize
 * reads every table from a BinaryReader in one fixed order into the public fields, and Init then
 * runs the Build methods to group, sort and cross-link that data into the private indexes. The
 * Find, Get and property members serve the rest of the game from those tables and indexes: some
 * throw on unknown keys, others return null. DeSerialize must run before Init. Inside Init the
 * order matters, because BuildAchievements adds to unlock dictionaries that BuildImprovements
 * creates, and the worker and hero unlock lists are sorted only after both have filled them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Bellanor
{
	/// <summary>
	/// Most members read the fields and indexes after Init has run. Before that, every derived
	/// index is null.
	/// </summary>
	public class StaticData
	{

		/// <summary>
		/// The numeric value of each member is used as a position in DISCIPLINES, so both must keep
		/// the same order and count.
		/// </summary>
		public enum DISCIPLINES_INDEX
		{
			METALWORKING,
			WOODWORKING,
			TEXTILEWORKING,
			ALCHEMY,
			CHANNELING,
			WEAPONCRAFTING,
			ARMORMAKING,
			CRAFTSMANSHIP,
			JEWELRY,
			ENCHANTING,
			TINKERING,
			MASTERY
		}

		public const string CODE_HASH = "d7b37183ba75e3470904e445f7f70148";

		public readonly static List<string> CUSTOMERS = new List<string>() {"theor", "garreth", "minh", "melina", "karal", "clovis", "palash", "albert", "gauvin", "irena", "mila", "nya", "darthos", "oneira", "lancaster", "reina", "kurul", "fiora", "azula", "francesca", "louca", "kuroshobi", "alicia", "mojian", "edward"};
		public readonly static List<string> WORKERS = new List<string>() {"blacksmith", "leatherworker", "carpenter", "druid", "tailor", "armorer", "sorceress", "jeweler", "bowyer", "tinker", "luthier", "enchanter", "master", "wizard", "sculptor", "seamstress", "alchemist", "artisan", "giant", "jack"};
		public readonly static List<string> RESOURCES = new List<string>() {"iron", "wood", "leather", "herb", "steel", "hardwood", "fabric", "oil", "mana", "gems"};
		/// <summary>
		/// Must stay in the same order as DISCIPLINES_INDEX. Init's assert only checks that the
		/// last enum value equals the list length minus one, not that the names line up.
		/// </summary>
		public readonly static List<string> DISCIPLINES = new List<string>() { "metalworking", "woodworking", "textileworking", "alchemy", "channeling", "weaponcrafting", "armormaking", "craftsmanship", "jewelry", "enchanting", "tinkering", "mastery" };
		public readonly static List<string> BLUEPRINTS_HEAVY = new List<string>() { "ws", "wa", "wm", "wp", "ah", "hh", "gh", "bh", "s" };
		public readonly static List<string> BLUEPRINTS_MEDIUM = new List<string>() { "wd", "wb", "wg", "am", "uw", "xr", "xp", "xl" };
		public readonly static List<string> BLUEPRINTS_LIGHT = new List<string>() { "wt", "al", "hl", "gl", "bl", "us", "up", "uh" };

		/// <summary>
		/// Family to its modules, in the order the modules dictionary enumerates them and not
		/// sorted. FindModule indexes it by level minus one, and _ModuleSpecialities relies on the
		/// same order.
		/// </summary>
		private Dictionary<string, List<ModuleData>> _FamilyModuleMap = null;
		private List<AchievementData> _AchievementsList = null;
		/// <summary>
		/// Same family grouping as _FamilyModuleMap, but each list is a separate copy sorted by
		/// cost. This is what the Modules property exposes.
		/// </summary>
		private Dictionary<string, List<ModuleData>> _ModulesList = null;
		private Dictionary<string, List<AchievementData>> _AchievementFamilies = null;
		/// <summary>
		/// Family to its improvements, sorted by level in BuildImprovements. FindImprovementLevel
		/// and city.Initialize depend on that order.
		/// </summary>
		private Dictionary<string, List<ImprovementData>> _ImprovementFamilies = null;
		private LayoutData _storeFrontLayouts = null;
		private Dictionary<string, List<ItemUnlockData>> _ItemUnlocks = null;
		/// <summary>
		/// Item uid to where the item comes from. Items named in a worker's starting recipes come
		/// from that worker, items named as another item's recipe bonus come from that item, and
		/// any other item is marked secret.
		/// </summary>
		private Dictionary<string, ItemParentData> _ItemParents = null;
		/// <summary>
		/// Worker uid to its level-cap unlocks, collected from improvements and achievements and
		/// sorted by ascending maxLevel at the end of Init.
		/// </summary>
		private Dictionary<string, List<WorkerUnlockData>> _WorkerUnlocks = null;
		/// <summary>
		/// Per family, one speciality per module, kept in the same order as _FamilyModuleMap so
		/// that the same index refers to the same module in both.
		/// </summary>
		private Dictionary<string, List<ModuleSpecialityData>> _ModuleSpecialities = null;
		private Dictionary<string, List<ImprovementUnlockData>> _ImprovementUnlocks = null;
		private Dictionary<string, List<HeroUnlockData>> _HeroUnlocks = null;
		private Dictionary<string, List<long>> _ImprovementMaxResourceRates = null;
		private Dictionary<string, List<AdventureRewardData>> _AdventureRewardsData = null;
		private Dictionary<string, QuestRewardData> _QuestRewardData = null;
		private List<GemPackageData> _GemPackagesList = null;
		private Dictionary<string, List<ShopkeeperCustomizationData>> _CustomizationsByFamily = null;
		private List<ItemData> _Chests = null;
		private List<ItemData> _SpecialItems = null;
		private List<ItemData> _RouletteItems = null;

		/// <summary>
		/// The public fields below are filled by DeSerialize in the order they are read, and Init
		/// builds its indexes on top of them.
		/// </summary>
		public Dictionary<string, AchievementData> achievements = null;
		public Dictionary<string, AdventureData> adventures = null;
		public CityData city = null;
		public ConstantsData constants = null;
		public List<CurveData> investCurve = null;
		public List<CurveData> craftingCurves = null;
		public List<CurveData> goldCurves = null;
		public List<CurveData> questCurves = null;
		public List<CurveData> repairCurves = null;
		public List<CurveData> resourceT1Curves = null;
		public List<CurveData> resourceT2Curves = null;
		public List<CurveData> resourceT3Curves = null;
		public List<CurveData> healCurves = null;
		public Dictionary<string, CustomerData> customers = null;
		public Dictionary<string, DailyGoalData> dailygoals = null;
		public List<FameLevelData> fameLevels = null;
		public Dictionary<string, GemPackageData> gemPackages = null;
		public List<HeroLevelData> heroLevels = null;
		public Dictionary<string, ImprovementData> improvements = null;
		public Dictionary<string, ItemData> items = null;
		public Dictionary<string, LayoutRawData> layoutsStoreFront = null;
		public Dictionary<string, ModuleData> modules = null;
		public Dictionary<string, PowerData> powers = null;
		public Dictionary<string, QuestData> quests = null;
		public List<RouletteLevelData> rouletteLevels = null;
		public List<RouletteStreakData> rouletteStreaks = null;
		public Dictionary<string, ShopkeeperCustomizationData> shopkeeperCustomizationsData = null;
		public List<ShopLevelData> shopLevels = null;
		public List<SlotData> craftSlotLevels = null;
		public List<SlotData> questSlotLevels = null;
		public List<SlotData> employeeSlotLevels = null;
		public List<SlotData> tradeSlotLevels = null;
		public Dictionary<string, StarterPackageData> starterPackages = null;
		public Dictionary<string, TemporaryPowerData> temporaryPowers = null;
		public Dictionary<string, TutorialData> tutorials = null;
		public Dictionary<string, WorkerData> workers = null;
		public List<WorkerLevelData> workerLevels = null;
		/// <summary>
		/// Characters that split an item bonus string such as "price*1.25" into its key and value
		/// parts.
		/// </summary>
		private static char[] itemBonusSeparators = new char[] { '+', '-', '*', '/', '=' };

		public void Init()
		{
			// Times the whole index build through the profiler scope, which closes when the using
			// block ends.
			using (new SimpleScopeProfiler("StaticData.Init()"))
			{
				// Checks only that the enum and the DISCIPLINES list agree in length.
				Debug.Assert(DISCIPLINES_INDEX.MASTERY == (DISCIPLINES_INDEX)(DISCIPLINES.Count - 1));

				// Runs first because it creates _WorkerUnlocks and _HeroUnlocks, which
				// BuildAchievements then adds to.
				BuildImprovements();
				BuildAchievements();

				// Needs workers and items, both read by DeSerialize. It must also run before
				// BuildRoulette, which reads Items.
				BuildItems();
				BuildQuestAdventureRewards();

				BuildGemPackages();

				// powers
				BuildPowers();

				BuildRoulette();
				BuildShopKeeperCustomizationsData();

				// The keys are copied into a list first, because assigning a dictionary entry
				// while enumerating its Keys collection would invalidate the enumerator. Sorting
				// happens here, after improvements and achievements have both added entries, so
				// FindWorkerUnlock can return the first cap above the current level.
				List<String> workerUidList = _WorkerUnlocks.Keys.ToList();
				foreach( String workerUid in workerUidList)
				{
					_WorkerUnlocks[workerUid] = _WorkerUnlocks[workerUid].OrderBy(x => x.maxLevel).ToList();
				}
				List<String> heroUidList = _HeroUnlocks.Keys.ToList();
				foreach (String heroUid in heroUidList)
				{
					_HeroUnlocks[heroUid] = _HeroUnlocks[heroUid].OrderBy(x => x.maxLevel).ToList();
				}

				// Wraps the raw storefront layouts read by DeSerialize.
				_storeFrontLayouts = new LayoutData(layoutsStoreFront);
				// Receives the family lists already sorted by level in BuildImprovements.
				city.Initialize(_ImprovementFamilies);
				// Until this runs, FindModule, Modules, FindModuleSpeciality and
				// FindModuleByDiscipline have no data to work from.
				BuildModules();
			}
		}

		/// <summary>
		/// Index 0 to 5 selects one of the six ranges built from the adventure's q0 to q5 fields.
		/// An unknown uid throws KeyNotFoundException, and an index outside 0 to 5 throws
		/// ArgumentOutOfRangeException.
		/// </summary>
		public AdventureRewardData FindAdventureRewardData(string uid, long index)
		{
			return _AdventureRewardsData[uid][Convert.ToInt32(index)];
		}

		public QuestRewardData FindQuestRewardData(string uid)
		{
			return _QuestRewardData[uid];
		}

		public long FindMaxResourceRateAt(string resourceUid, long value)
		{
			return _ImprovementMaxResourceRates[resourceUid].SingleOrDefault(x => x == value);
		}

		/// <summary>
		/// Returns the unlocks sorted by unlock type. An improvement with no unlocks gets a fresh
		/// empty list instead of null.
		/// </summary>
		public List<ImprovementUnlockData> FindImprovementUnlocks(ImprovementData improvement)
		{
			if (_ImprovementUnlocks.ContainsKey(improvement.uid) == true)
			{
				return _ImprovementUnlocks[improvement.uid];
			}

			return new List<ImprovementUnlockData>();
		}

		/// <summary>
		/// Walks the level-sorted family and returns the level before the first one whose amount
		/// reaches the investment. With amounts 0, 100 and 250, an investment of 150 returns the
		/// 100 level, 100 returns the 0 level, and 300 runs past the end and returns the last
		/// level. An unknown family returns null.
		/// </summary>
		public ImprovementData FindImprovementLevel(string family, long investment)
		{
			if (ImprovementFamilies.ContainsKey(family))
			{
				List<ImprovementData> levels = ImprovementFamilies[family];
				ImprovementData previous = levels[0];
				foreach (ImprovementData improvement in levels)
				{
					if (improvement.amount >= investment)
					{
						return previous;
					}
					previous = improvement;
				}
				return previous;
			}
			return null;
		}

		/// <summary>
		/// module.level is one-based, so level 1 maps to the first speciality. This relies on the
		/// speciality lists keeping the order of _FamilyModuleMap.
		/// </summary>
		public ModuleSpecialityData FindModuleSpeciality(ModuleData module)
		{
			return _ModuleSpecialities[module.family][module.level - 1];
		}

		public string FindImprovementName(ImprovementData improvement)
		{
			return Game.instance.text.GetImprovementFamilyText(improvement);
		}

		public ItemParentData FindItemParent(string uid)
		{
			if (_ItemParents.ContainsKey(uid))
			{
				return _ItemParents[uid];
			}

			return null;
		}

		/// <summary>
		/// index is one-based, from 1 to 5, matching the five entries BuildItems adds for each
		/// item. Chests and special items have no entry, so they return null.
		/// </summary>
		public ItemUnlockData FindItemUnlock(string uid, long index)
		{
			if (_ItemUnlocks.ContainsKey(uid))
			{
				return _ItemUnlocks[uid][Convert.ToInt32(index - 1)];
			}

			return null;
		}

		/// <summary>
		/// Lists are sorted by ascending maxLevel, so this returns the smallest cap above
		/// currentLevel. With caps 10, 20 and 30, level 15 returns the 20 entry, and level 30 or
		/// higher returns null.
		/// </summary>
		public WorkerUnlockData FindWorkerUnlock(string uid, long currentLevel)
		{
			if (_WorkerUnlocks.ContainsKey(uid))
			{
				foreach (WorkerUnlockData worker in _WorkerUnlocks[uid])
				{
					if (worker.maxLevel > currentLevel)
					{
						return worker;
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Same lookup as FindWorkerUnlock, applied to the hero unlock lists.
		/// </summary>
		public HeroUnlockData FindHeroUnlock(string uid, long currentLevel)
		{
			if (_HeroUnlocks.ContainsKey(uid))
			{
				foreach (HeroUnlockData worker in _HeroUnlocks[uid])
				{
					if (worker.maxLevel > currentLevel)
					{
						return worker;
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Throws KeyNotFoundException for an unknown uid. The same holds for FindCustomer,
		/// FindWorker, FindAdventure, FindAchievement, FindPower and FindTemporaryPower, unlike
		/// FindQuest and FindItemParent, which return null.
		/// </summary>
		public ItemData FindItem(string uid)
		{
			return items[uid];
		}

		/// <summary>
		/// Every achievement, sorted by level.
		/// </summary>
		public List<AchievementData> Achievements
		{
			get
			{
				return _AchievementsList;
			}
		}

		public Dictionary<string, List<AchievementData>> AchievementFamilies
		{
			get
			{
				return _AchievementFamilies;
			}
		}

		public List<GemPackageData> GemPackages
		{
			get
			{
				return _GemPackagesList;
			}
		}

		/// <summary>
		/// level is one-based and indexes the family's modules in enumeration order, not the
		/// cost-sorted Modules lists.
		/// </summary>
		public ModuleData FindModule(string uid, long level) { return _FamilyModuleMap[uid][(int)level - 1]; }

		public Dictionary<string, List<ModuleData>> Modules
		{
			get
			{
				return _ModulesList;
			}
		}

		/// <summary>
		/// Returns the first module of the first family that has any module whose speciality uid
		/// equals disc. Returns null when no family matches.
		/// </summary>
		public ModuleData FindModuleByDiscipline(string disc)
		{
			foreach (KeyValuePair<string, List<ModuleSpecialityData>> family in _ModuleSpecialities)
			{
				foreach (ModuleSpecialityData module in family.Value)
				{
					if (module.specialityUid == disc)
					{
						return _FamilyModuleMap[family.Key][0];
					}
				}
			}
			return null;
		}

		public Dictionary<string, ImprovementData> Improvements
		{
			get
			{
				return improvements;
			}
		}

		public CustomerData FindCustomer(string uid)
		{
			return customers[uid];
		}

		public Dictionary<string, CustomerData> Customers
		{
			get
			{
				return customers;
			}
		}

		public Dictionary<string, List<ImprovementData>> ImprovementFamilies
		{
			get
			{
				return _ImprovementFamilies;
			}
		}

		public WorkerData FindWorker(string uid)
		{
			return workers[uid];
		}

		public Dictionary<string, ItemData> Items
		{
			get
			{
				return items;
			}
		}

		public List<ItemData> Chests
		{
			get
			{
				return _Chests;
			}
		}

		public List<ItemData> SpecialItems
		{
			get
			{
				return _SpecialItems;
			}
		}

		public List<ItemData> RouletteItems
		{
			get
			{
				return _RouletteItems;
			}
		}

		public ConstantsData Constants
		{
			get
			{
				return constants;
			}
		}

		/// <summary>
		/// Worker levels are one-based here, so index 1 reads the first entry. GetFameLevel works
		/// the same way.
		/// </summary>
		public WorkerLevelData GetWorkerLevel(long index)
		{
			return workerLevels[Convert.ToInt32(index) - 1];
		}

		public FameLevelData GetFameLevel(long index)
		{
			return fameLevels[Convert.ToInt32(index) - 1];
		}

		/// <summary>
		/// Shop levels and hero levels are zero-based, unlike worker and fame levels. Values beyond
		/// the int range make Convert.ToInt32 throw OverflowException.
		/// </summary>
		public ShopLevelData GetShopLevelData(long index)
		{
			return shopLevels[Convert.ToInt32(index)];
		}

		public HeroLevelData GetHeroLevel(long index)
		{
			return heroLevels[Convert.ToInt32(index)];
		}

		public LayoutData storeFrontLayout
		{
			get { return _storeFrontLayouts; }
		}

		public AdventureData FindAdventure(string uid)
		{
			return adventures[uid];
		}

		public Dictionary<string, AdventureData> Adventures
		{
			get
			{
				return adventures;
			}
		}

		public QuestData FindQuest(string uid)
		{
			if (quests.ContainsKey(uid))
				return quests[uid];

			return null;
		}

		public Dictionary<string, QuestData> Quests
		{
			get
			{
				return quests;
			}
		}

		public List<ShopLevelData> ShopLevels
		{
			get
			{
				return shopLevels;
			}
		}

		public Dictionary<string, List<ShopkeeperCustomizationData>> ShopkeeperCustomizationsByFamily
		{
			get
			{
				return _CustomizationsByFamily;
			}
		}

		public Dictionary<string, List<ImprovementUnlockData>> ImprovementUnlocks
		{
			get
			{
				return _ImprovementUnlocks;
			}
		}

		public AchievementData FindAchievement(string uid)
		{
			return achievements[uid];
		}

		public PowerData FindPower(string uid)
		{
			return powers[uid];
		}

		public TemporaryPowerData FindTemporaryPower(string uid)
		{
			return temporaryPowers[uid];
		}

		public string GetText(string key)
		{
			return Game.instance.text.GetText(key, true);
		}

		public string GetDialog(string dialog, bool alwaysValid = true)
		{
			return Game.instance.text.GetDialogsText(dialog, alwaysValid);
		}

		/// <summary>
		/// Looks up a public instance field of ConstantsData by name through reflection and returns
		/// its boxed value, or null when no field has that name.
		/// </summary>
		public object GetConstants(string constant)
		{
			FieldInfo field = Constants.GetType().GetField(constant);
			return (field != null) ? field.GetValue(Constants) : null;
		}

		/// <summary>
		/// The upper bound is checked before the cast, so an index past the end returns null. A
		/// negative index still reaches the list indexer and throws. The other slot finders follow
		/// the same pattern.
		/// </summary>
		public SlotData FindCraftSlot(long index)
		{
			if (index < craftSlotLevels.Count)
			{
				return craftSlotLevels[Convert.ToInt32(index)];
			}

			return null;
		}

		public SlotData FindEmployeeSlot(long index)
		{
			if (index < employeeSlotLevels.Count)
			{
				return employeeSlotLevels[Convert.ToInt32(index)];
			}

			return null;
		}

		public SlotData FindQuestSlot(long index)
		{
			if (index < questSlotLevels.Count)
			{
				return questSlotLevels[Convert.ToInt32(index)];
			}

			return null;
		}

		public SlotData FindTradeSlot(long index)
		{
			if (index < tradeSlotLevels.Count)
			{
				return tradeSlotLevels[Convert.ToInt32(index)];
			}

			return null;
		}

		/// <summary>
		/// Needs improvements to be filled first, since it sizes _ImprovementUnlocks from its
		/// count.
		/// </summary>
		private void BuildImprovements()
		{
			_ImprovementFamilies = new Dictionary<string, List<ImprovementData>>(32);
			_ImprovementUnlocks = new Dictionary<string, List<ImprovementUnlockData>>(improvements.Count);
			_WorkerUnlocks = new Dictionary<string, List<WorkerUnlockData>>(32);
			_HeroUnlocks = new Dictionary<string, List<HeroUnlockData>>(32);
			_ImprovementMaxResourceRates = new Dictionary<string, List<long>>(32);

			// Collects parent and child uid pairs first, so each parent can find all of its
			// children in the second pass, whatever order the dictionary enumerates them in.
			List<KeyValuePair<string, string>> mapParents = new List<KeyValuePair<string, string>>();
			foreach (KeyValuePair<string, ImprovementData> improvement in improvements)
			{
				if (string.IsNullOrEmpty(improvement.Value.parent) == false)
				{
					mapParents.Add(new KeyValuePair<string, string>(improvement.Value.parent, improvement.Key));
				}
			}

			foreach (KeyValuePair<string, ImprovementData> improvement in improvements)
			{
				// Family lists are filled in enumeration order here and sorted by level only after
				// the loop.
				Utils.AddValueToList(_ImprovementFamilies, improvement.Value.family, improvement.Value);

				// worker unlocks
				if (string.IsNullOrEmpty(improvement.Value.worker) == false)
				{
					long workerMaxLevel = improvement.Value.workerMaxLevel;
					// A comma-separated worker field adds one unlock per worker, and every one of
					// them gets the same workerMaxLevel.
					string[] workers = improvement.Value.worker.Split(',');
					for (int i = 0; i < workers.Length; i++)
					{
						ImprovementUnlockData improvementUnlock = new ImprovementUnlockData(ImprovementUnlockData.Type.Worker, workers[i], Convert.ToInt64(workerMaxLevel), improvement.Value.level);
						Utils.AddValueToList(_ImprovementUnlocks, improvement.Value.uid, improvementUnlock);

						WorkerUnlockData workerUnlock = new WorkerUnlockData(WorkerUnlockData.Type.City, Convert.ToInt64(workerMaxLevel), improvement.Value);
						Utils.AddValueToList(_WorkerUnlocks, workers[i], workerUnlock);
					}
				}

				// hero unlocks
				if (string.IsNullOrEmpty(improvement.Value.hero) == false)
				{
					long heroMaxLevel = improvement.Value.heroMaxLevel;
					string[] heros = improvement.Value.hero.Split(',');
					for (int i = 0; i < heros.Length; i++)
					{
						ImprovementUnlockData improvementUnlock = new ImprovementUnlockData(ImprovementUnlockData.Type.Hero, heros[i], Convert.ToInt64(heroMaxLevel), improvement.Value.level);
						Utils.AddValueToList(_ImprovementUnlocks, improvement.Value.uid, improvementUnlock);

						HeroUnlockData heroUnlock = new HeroUnlockData(HeroUnlockData.Type.City, Convert.ToInt64(heroMaxLevel), improvement.Value);
						Utils.AddValueToList(_HeroUnlocks, heros[i], heroUnlock);
					}
				}

				// population unlocks
				if (improvement.Value.population > 0)
				{
					ImprovementUnlockData improvementUnlock = new ImprovementUnlockData(ImprovementUnlockData.Type.Population, null, improvement.Value.population, improvement.Value.level);
					Utils.AddValueToList(_ImprovementUnlocks, improvement.Value.uid, improvementUnlock);
				}

				// adventure unlocks
				if (string.IsNullOrEmpty(improvement.Value.adventure) == false)
				{
					ImprovementUnlockData improvementUnlock = new ImprovementUnlockData(ImprovementUnlockData.Type.Adventure, improvement.Value.adventure, improvement.Value.adventureMaxBoss, improvement.Value.level);
					Utils.AddValueToList(_ImprovementUnlocks, improvement.Value.uid, improvementUnlock);
				}

				// resource generation unlocks
				if (string.IsNullOrEmpty(improvement.Value.resource) == false)
				{
					ImprovementUnlockData improvementUnlock = new ImprovementUnlockData(ImprovementUnlockData.Type.Resource, improvement.Value.resource, improvement.Value.resourceRate, improvement.Value.level);
					Utils.AddValueToList(_ImprovementUnlocks, improvement.Value.uid, improvementUnlock);

					// The list for a resource is created the first time an improvement names that
					// resource.
					if (_ImprovementMaxResourceRates.ContainsKey(improvement.Value.resource) == false)
					{
						_ImprovementMaxResourceRates.Add(improvement.Value.resource, new List<long>());
					}

					_ImprovementMaxResourceRates[improvement.Value.resource].Add(_ImprovementMaxResourceRates[improvement.Value.resource].Sum(x => x) + improvement.Value.resourceRate);
				}

				// structures
				foreach (KeyValuePair<string, string> parentChild in mapParents)
				{
					if (parentChild.Key != improvement.Key)
					{
						continue;
					}

					// The child uid is split into a family, made of every character except the
					// last two, and a level parsed from those last two. For example, "abc12" gives
					// family "abc" and level 12. Uids whose last two characters are not digits
					// make Convert.ToInt64 throw.
					string family = parentChild.Value.Substring(0, parentChild.Value.Length - 2);
					long level = Convert.ToInt64(parentChild.Value.Substring(parentChild.Value.Length - 2));
					ImprovementUnlockData improvementUnlock = new ImprovementUnlockData(ImprovementUnlockData.Type.Building, family, level, improvement.Value.level);
					Utils.AddValueToList(_ImprovementUnlocks, improvement.Value.uid, improvementUnlock);
				}
			}

			// Sorted so that index 0 is the lowest level. FindImprovementLevel depends on this.
			foreach (List<ImprovementData> levels in _ImprovementFamilies.Values)
			{
				levels.Sort((x, y) => x.level.CompareTo(y.level));
			}

			foreach (string uid in _ImprovementUnlocks.Keys)
			{
				// Groups each improvement's unlocks by the order of the unlock type enum.
				// List.Sort does not keep the previous order of entries that have the same type.
				_ImprovementUnlocks[uid].Sort((a, b) => a.type.CompareTo(b.type));
			}
		}

		void BuildModules()
		{
			_FamilyModuleMap = new Dictionary<string, List<ModuleData>>(100);

			// Groups the modules by family in enumeration order. This order defines module levels
			// for FindModule.
			foreach (KeyValuePair<string, ModuleData> module in modules)
			{
				ModuleData moduleData = module.Value;

				if (!_FamilyModuleMap.ContainsKey(moduleData.family))
				{
					_FamilyModuleMap[moduleData.family] = new List<ModuleData>();
				}

				_FamilyModuleMap[moduleData.family].Add(moduleData);
			}

			_ModulesList = new Dictionary<string, List<ModuleData>>(_FamilyModuleMap.Count);
			_ModuleSpecialities = new Dictionary<string, List<ModuleSpecialityData>>(_FamilyModuleMap.Count);

			foreach (string family in _FamilyModuleMap.Keys)
			{
				_ModulesList[family] = new List<ModuleData>();
				_ModulesList[family].AddRange(_FamilyModuleMap[family]);

				// Replaces the copy with a new cost-sorted list, so the order in _FamilyModuleMap
				// is left untouched.
				_ModulesList[family] = _ModulesList[family].OrderBy(x => x.cost).ToList();

				_ModuleSpecialities[family] = new List<ModuleSpecialityData>(4);
			}

			// Walks modules in the same order as the grouping loop above, so each family's
			// speciality list lines up index by index with its _FamilyModuleMap list.
			foreach (ModuleData module in modules.Values)
			{
				ModuleSpecialityData.Speciality speciality = ModuleSpecialityData.Speciality.None;
				string specialityUid = null;

				// resource
				if (module.resource.Length > 0)
				{
					speciality = ModuleSpecialityData.Speciality.Resource;
					specialityUid = module.resource;
				}
				// discipline
				else
				{
					string discipline = module.DisciplineUid;
					if (discipline.Length > 0)
					{
						speciality = ModuleSpecialityData.Speciality.Discipline;
						specialityUid = discipline;
					}
					// appeal
					else if	(module.appealScore > 0)
					{
						speciality = ModuleSpecialityData.Speciality.Appeal;
					}
					// energy capacity
					else if (module.energyCapacity > 0 && module.appealScore == 0)		// capacity modules also give appeal (for now)
					{
						speciality = ModuleSpecialityData.Speciality.EnergyCapacity;
					}
					// energy bonus
					else if (module.energyBonus > 0)
					{
						speciality = ModuleSpecialityData.Speciality.EnergyBonus;
						specialityUid = module.energyItemtype;
					}
					// storage bonus
					else if (module.storage > 0)
					{
						speciality = ModuleSpecialityData.Speciality.Storage;
					}
					// fusion
					else if (module.fusionMax > 0)
					{
						speciality = ModuleSpecialityData.Speciality.Fusion;
					}
				}

				// Appends to the family's list, so the position of this entry equals the module's
				// position in _FamilyModuleMap.
				_ModuleSpecialities[module.family].Add(new ModuleSpecialityData(speciality, specialityUid));
			}
		}

		/// <summary>
		/// Runs after BuildImprovements, because it adds to _WorkerUnlocks and _HeroUnlocks, which
		/// that method creates.
		/// </summary>
		void BuildAchievements()
		{
			_AchievementsList = new List<AchievementData>(achievements.Values);
			// Sorted by level before grouping, so each family list is also in level order.
			_AchievementsList.Sort((x, y) => x.level.CompareTo(y.level));

			// families
			_AchievementFamilies = new Dictionary<string, List<AchievementData>>();

			// Group 1 is the unlock kind, group 2 an optional uid of letters and underscores, and
			// group 3 an optional count, with or without a leading comma. For example,
			// "worker:abc,5" gives "worker", "abc" and ",5".
			Regex regex = Utils.CreateRegex(@"^(adventure|hero|worker):([a-zA-Z_]+)?(,?[0-9]+)?$");

			foreach (AchievementData achievement in _AchievementsList)
			{
				// families
				if (string.IsNullOrEmpty(achievement.family) == false)
				{
					Utils.AddValueToList(_AchievementFamilies, achievement.family, achievement);
				}
				string unlock = achievement.unlock;

				// id, worker unlock
				if (!string.IsNullOrEmpty(unlock) && regex.IsMatch(unlock))
				{
					Match match1 = regex.Match(unlock);
					// Matches of the adventure kind pass the regex but add nothing here.
					if (match1.Groups[1].Value == Achievement.UNLOCK_WORKER)
					{
						string workerUID = match1.Groups[2].Value;
						// The comma is removed, so ",5" becomes 5. When group 3 is absent, the
						// empty string makes Convert.ToInt64 throw FormatException.
						string workerMaxLevel = match1.Groups[3].Value.Replace(",", string.Empty);

						WorkerUnlockData workerUnlock = new WorkerUnlockData(WorkerUnlockData.Type.Achievement, Convert.ToInt64(workerMaxLevel), achievement);
						Utils.AddValueToList(_WorkerUnlocks, workerUID, workerUnlock);
					}
					// id, hero unlock
					else if (match1.Groups[1].Value == Achievement.UNLOCK_HERO)
					{
						string heroUID = match1.Groups[2].Value;
						string heroMaxLevel = match1.Groups[3].Value.Replace(",", string.Empty);

						HeroUnlockData heroUnlock = new HeroUnlockData(HeroUnlockData.Type.Achievement, Convert.ToInt64(heroMaxLevel), achievement);
						Utils.AddValueToList(_HeroUnlocks, heroUID, heroUnlock);
					}
				}
			}
		}

		/// <summary>
		/// Accepts a bonus made of exactly two parts whose key is price, time, quality or power. It
		/// reports the separator character that follows the key and the value after it. For
		/// example, "price*1.25" gives "price", "*" and "1.25". The out values are only meaningful
		/// when it returns true.
		/// </summary>
		bool MatchItemBonusUnlock(string itemBonus, ref string[] split,
			ref string matchGroups1Value, ref string matchGroups2Value,
			ref string matchGroups3Value)
		{
			bool matched = false;
			if (split.Length == 2)
			{
				if (split[0] == "price" || split[0] == "time" || split[0] == "quality" || split[0] == "power")
				{
					matchGroups1Value = split[0];
					// The separator is read back from the original string at the key's length,
					// because Split drops it.
					matchGroups2Value = itemBonus[matchGroups1Value.Length].ToString();
					matchGroups3Value = split[1];
					matched = true;
				}
			}
			return matched;
		}

		/// <summary>
		/// Accepts a two-part bonus whose separator is '-'. For example, "iron-3" gives resource
		/// "iron" and quantity "3".
		/// </summary>
		bool MatchItemBonusResource(string itemBonus, ref string[] split,
			ref string matchGroups1Value, ref string matchGroups2Value)
		{
			bool matched = false;
			if (split.Length == 2)
			{
				if (itemBonus[split[0].Length] == '-')
				{
					matchGroups1Value = split[0];
					matchGroups2Value = split[1];
					matched = true;
				}
			}
			return matched;
		}

		/// <summary>
		/// Sets each item's parent, fills the chest and special item lists, and builds five unlock
		/// entries for every other item.
		/// </summary>
		void BuildItems()
		{
			// These three values are shared across iterations. They are read only right after a
			// match has just set them.
			string bonusUnlockMatchGroups1Value = null;
			string bonusUnlockMatchGroups2Value = null;
			string bonusUnlockMatchGroups3Value = null;

			_ItemParents = new Dictionary<string, ItemParentData>(items.Values.Count);
			_ItemUnlocks = new Dictionary<string, List<ItemUnlockData>>(items.Values.Count);
			_Chests = new List<ItemData>();
			_SpecialItems = new List<ItemData>();

			// Recipe uid to the first worker that lists it. Later workers listing the same recipe
			// are ignored.
			Dictionary<string, WorkerData> startingRecipes = new Dictionary<string, WorkerData>();
			foreach (WorkerData worker in workers.Values)
			{
				if (string.IsNullOrEmpty(worker.startingRecipes))
				{
					continue;
				}
				string[] split = worker.startingRecipes.Split(',');
				for (int i = 0; i < split.Length; i++)
				{
					if (startingRecipes.ContainsKey(split[i]) == false)
					{
						startingRecipes.Add(split[i], worker);
					}
				}
			}

			foreach (ItemData itemData in items.Values)
			{
				// An item already marked done keeps its parent. That happens when an earlier item
				// named it as a recipe bonus. The check also keeps Add from throwing on a
				// duplicate key.
				if (itemData.buildItemsParentDone == false)
				{
					WorkerData worker;
					if (startingRecipes.TryGetValue(itemData.uid, out worker))
					{
						_ItemParents.Add(itemData.uid, new ItemParentData(ItemParentData.Type.Worker, worker.uid));
					}
					else
					{
						_ItemParents.Add(itemData.uid, new ItemParentData(ItemParentData.Type.Secret, null));
					}
					itemData.buildItemsParentDone = true;
				}

				if (itemData.type == "ch")
				{
					_Chests.Add(itemData);
				}
				if (itemData.type == "si")
				{
					_SpecialItems.Add(itemData);
				}
				// Chests and special items get a parent but no unlock list, so FindItemUnlock
				// returns null for them.
				if (itemData.type == "si" || itemData.type == "ch")
				{
					continue;
				}

				_ItemUnlocks.Add(itemData.uid, new List<ItemUnlockData>());

				// add levels after levelBase
				for (int i = 1; i <= 5; i++)
				{
					string bonus;
					int requiredLevel;
					itemData.GetBonusAndRequiredForLevel(i, out bonus, out requiredLevel);

					ItemUnlockData itemUnlockData = new ItemUnlockData();

					if (string.IsNullOrEmpty(bonus) == false)
					{
						// A value that itself contains a separator, such as a negative number,
						// gives more than two parts. It then matches neither pattern and becomes a
						// recipe.
						string[] split = bonus.Split(itemBonusSeparators);

						bool matched;

						// match an item bonus unlock
						matched = MatchItemBonusUnlock(bonus, ref split,
						  ref bonusUnlockMatchGroups1Value,
						  ref bonusUnlockMatchGroups2Value,
						  ref bonusUnlockMatchGroups3Value);
						if (matched)
						{
							if (bonusUnlockMatchGroups1Value == "price")
							{
								itemUnlockData.type = ItemUnlockData.Type.Price;
								// A multiplier becomes a whole percentage. For example, 1.25 gives
								// round(0.25 × 100) = 25.
								itemUnlockData.bonus = Mathf.Round((Convert.ToSingle(bonusUnlockMatchGroups3Value, CultureInfo.InvariantCulture) - 1) * 100).ToString();
							}
							else if (bonusUnlockMatchGroups1Value == "time")
							{
								itemUnlockData.type = ItemUnlockData.Type.Time;
								if (bonusUnlockMatchGroups2Value == "*")
								{
									// A multiplier becomes the percentage saved. For example, 0.8
									// gives round(-0.2 × -100) = 20.
									itemUnlockData.bonus = Mathf.Round((Convert.ToSingle(bonusUnlockMatchGroups3Value, CultureInfo.InvariantCulture) - 1) * -100).ToString();
								}
								else
								{
									// Other separators treat the value as a fraction. For example,
									// 0.1 gives 10.
									itemUnlockData.bonus = Mathf.Round(Convert.ToSingle(bonusUnlockMatchGroups3Value, CultureInfo.InvariantCulture) * 100).ToString();
								}
							}
							else if (bonusUnlockMatchGroups1Value == "power")
							{
								itemUnlockData.type = ItemUnlockData.Type.Power;
								// The value holds a uid and a quantity separated by a comma. For
								// example, "x,3" gives bonus "x" and quantity 3. A value without a
								// comma makes powerBonus[1] throw.
								string[] powerBonus = bonusUnlockMatchGroups3Value.Split(',');
								itemUnlockData.bonus = powerBonus[0];
								itemUnlockData.bonusQuantity = Convert.ToInt64(powerBonus[1]);
							}
							else
							{
								itemUnlockData.type = ItemUnlockData.Type.Quality;
								itemUnlockData.bonus = bonusUnlockMatchGroups3Value;
							}
						}
						else
						{
							// match a resource bonus unlock
							matched = MatchItemBonusResource(bonus, ref split,
							  ref bonusUnlockMatchGroups1Value,
							  ref bonusUnlockMatchGroups2Value);
							if (matched)
							{
								itemUnlockData.type = ItemUnlockData.Type.Resource;
								itemUnlockData.bonus = bonusUnlockMatchGroups1Value;
								itemUnlockData.bonusQuantity = Convert.ToInt64(bonusUnlockMatchGroups2Value);
							}
							else
							{
								itemUnlockData.type = ItemUnlockData.Type.Recipe;
								itemUnlockData.bonus = bonus;

								// Any other bonus is taken to be an item uid. It overwrites that
								// item's parent with the current item and marks it done, so a
								// later iteration cannot replace it with a worker or secret
								// parent. A bonus that is not an item uid throws
								// KeyNotFoundException.
								_ItemParents[bonus] = new ItemParentData(ItemParentData.Type.Item, itemData.uid);
								items[bonus].buildItemsParentDone = true;
							}
						}
					}

					itemUnlockData.required = requiredLevel;
					_ItemUnlocks[itemData.uid].Add(itemUnlockData);
				}
			}
		}

		/// <summary>
		/// Groups customizations by family and sorts each family by level.
		/// </summary>
		void BuildShopKeeperCustomizationsData()
		{
			_CustomizationsByFamily = new Dictionary<string, List<ShopkeeperCustomizationData>>();

			foreach (KeyValuePair<string, ShopkeeperCustomizationData> customization in shopkeeperCustomizationsData)
			{
				string family = customization.Value.family;
				if (!_CustomizationsByFamily.ContainsKey(family))
				{
					_CustomizationsByFamily[family] = new List<ShopkeeperCustomizationData>();
				}

				_CustomizationsByFamily[family].Add(customization.Value);
			}

			foreach (List<ShopkeeperCustomizationData> levels in _CustomizationsByFamily.Values)
			{
				levels.Sort((x, y) => x.level.CompareTo(y.level));
			}
		}

		/// <summary>
		/// Adventures get six reward ranges each. Quests get one reward parsed from a
		/// "type:uid,quantity,extra" string.
		/// </summary>
		void BuildQuestAdventureRewards()
		{
			// adventures
			_AdventureRewardsData = new Dictionary<string, List<AdventureRewardData>>();

			foreach (AdventureData adventure in adventures.Select(x => x.Value))
			{
				_AdventureRewardsData.Add(adventure.uid, new List<AdventureRewardData>());

				for (int i = 0; i <= 5; i++)
				{
					AdventureRewardData.Type type = AdventureRewardData.Type.Item;
					// Reads the fields q0 to q5 by name through reflection. Each must be a string
					// of the form "min-max".
					FieldInfo field = adventure.GetType().GetField("q" + i.ToString());
					string range = field.GetValue(adventure) as string;
					// For example, "2-5" gives a range with bounds 2 and 5.
					string[] split = range.Split('-');
					_AdventureRewardsData[adventure.uid].Add(new AdventureRewardData(type, adventure.reward, Convert.ToInt64(split[0]), Convert.ToInt64(split[1])));
				}
			}

			// quests
			_QuestRewardData = new Dictionary<string, QuestRewardData>();

			foreach (QuestData quest in quests.Select(x => x.Value))
			{
				QuestRewardData.Type type = QuestRewardData.Type.Gold;
				string reward = quest.reward;

				if (string.IsNullOrEmpty(reward))
				{
					// A quest without a reward still gets an entry of type None, so
					// FindQuestRewardData does not throw for it.
					_QuestRewardData.Add(quest.uid, new QuestRewardData(QuestRewardData.Type.None, null, 0, 0));
					continue;
				}

				string[] split = reward.Split(',');
				// For example, "item:abc,2,1" gives type Item, uid "abc", quantity 2 and extra 1.
				string[] typeAndUid = split[0].Split(':');

				switch (typeAndUid[0])
				{
					case "gold":
						type = QuestRewardData.Type.Gold;
						break;
					case "gems":
						type = QuestRewardData.Type.Gems;
						break;
					case "item":
						type = QuestRewardData.Type.Item;
						break;
					case "recipe":
						type = QuestRewardData.Type.Recipe;
						break;
					// An unrecognised type keeps the Gold default set above.
					default:
						break;
				}

				// A reward without ':' has no uid part, and this index throws.
				string uid = typeAndUid[1];

				// Quantity defaults to 1 when only "type:uid" is given.
				long quantity = 1;
				if (split.Length >= 2)
				{
					quantity = Convert.ToInt64(split[1]);
				}

				long extra = 0;
				// Extra is read only when there are exactly three parts and stays 0 otherwise.
				if (split.Length == 3)
				{
					extra = Convert.ToInt64(split[2]);
				}

				_QuestRewardData.Add(quest.uid, new QuestRewardData(type, uid, quantity, extra));
			}
		}

		void BuildGemPackages()
		{
			// Orders packages by ascending gems divided by days.
			_GemPackagesList = gemPackages.Values.OrderBy(x => x.gems / x.days).ToList();
		}

		void BuildPowers()
		{
			foreach (PowerData power in powers.Values)
			{
				// Each power parses its own modifier data once at load time.
				power.ParseModifies();
			}
		}

		public void BuildRoulette()
		{
			// Keeps only items whose rare value is below 3, sorted by level and then by uid.
			// Calling this again rebuilds the list from scratch.
			_RouletteItems = Items.Select(x => x.Value).Where(x => x.rare < 3).ToList();
			_RouletteItems.Sort((a, b) =>
			{
				if (a.level < b.level)
				{
					return -1;
				}
				if (a.level > b.level)
				{
					return 1;
				}
				return a.uid.CompareTo(b.uid);
			});

			// Each streak and each level builds its own data after the roulette item list exists.
			foreach (RouletteStreakData streak in rouletteStreaks)
			{
				streak.BuildStreak();
			}

			foreach (RouletteLevelData level in rouletteLevels)
			{
				level.BuildItems();
			}
		}

		/// <summary>
		/// The reads must follow the exact order and layout the data was written in. Every table
		/// starts with a ushort count, so a table holds at most 65535 entries. Dictionary tables
		/// store a key string before each record, while list tables store only the records.
		/// </summary>
		public void DeSerialize(BinaryReader reader)
		{
			ushort achievementsSize = reader.ReadUInt16();
			// Adding a repeated key throws ArgumentException and stops the load.
			achievements = new Dictionary<string, AchievementData>(achievementsSize);
			for (int i = 0; i < achievementsSize; ++i)
			{
				string key = reader.ReadString();
				AchievementData data = new AchievementData();
				data.DeSerialize(reader);
				achievements.Add(key, data);
			}

			ushort adventureSize = reader.ReadUInt16();
			adventures = new Dictionary<string, AdventureData>(adventureSize);
			for (int i = 0; i < adventureSize; ++i)
			{
				string key = reader.ReadString();
				AdventureData data = new AdventureData();
				data.DeSerialize(reader);
				adventures.Add(key, data);
			}

			// The city and the constants are single records with no count in front of them.
			city = new CityData();
			city.DeSerialize(reader);

			constants = new ConstantsData();
			constants.DeSerialize(reader);

			// The count read here becomes the list's capacity, and the loop uses Capacity as the
			// element count. This works because adding up to that many items never makes the list
			// grow. The same pattern is used for every list table below.
			investCurve = new List<CurveData>(reader.ReadUInt16());
			for (int i = 0; i < investCurve.Capacity; ++i)
			{
				CurveData data = new CurveData();
				data.DeSerialize(reader);
				investCurve.Add(data);
			}

			craftingCurves = new List<CurveData>(reader.ReadUInt16());
			for (int i = 0; i < craftingCurves.Capacity; ++i)
			{
				CurveData data = new CurveData();
				data.DeSerialize(reader);
				craftingCurves.Add(data);
			}

			goldCurves = new List<CurveData>(reader.ReadUInt16());
			for (int i = 0; i < goldCurves.Capacity; ++i)
			{
				CurveData data = new CurveData();
				data.DeSerialize(reader);
				goldCurves.Add(data);
			}

			questCurves = new List<CurveData>(reader.ReadUInt16());
			for (int i = 0; i < questCurves.Capacity; ++i)
			{
				CurveData data = new CurveData();
				data.DeSerialize(reader);
				questCurves.Add(data);
			}

			repairCurves = new List<CurveData>(reader.ReadUInt16());
			for (int i = 0; i < repairCurves.Capacity; ++i)
			{
				CurveData data = new CurveData();
				data.DeSerialize(reader);
				repairCurves.Add(data);
			}

			resourceT1Curves = new List<CurveData>(reader.ReadUInt16());
			for (int i = 0; i < resourceT1Curves.Capacity; ++i)
			{
				CurveData data = new CurveData();
				data.DeSerialize(reader);
				resourceT1Curves.Add(data);
			}

			resourceT2Curves = new List<CurveData>(reader.ReadUInt16());
			for (int i = 0; i < resourceT2Curves.Capacity; ++i)
			{
				CurveData data = new CurveData();
				data.DeSerialize(reader);
				resourceT2Curves.Add(data);
			}

			resourceT3Curves = new List<CurveData>(reader.ReadUInt16());
			for (int i = 0; i < resourceT3Curves.Capacity; ++i)
			{
				CurveData data = new CurveData();
				data.DeSerialize(reader);
				resourceT3Curves.Add(data);
			}

			healCurves = new List<CurveData>(reader.ReadUInt16());
			for (int i = 0; i < healCurves.Capacity; ++i)
			{
				CurveData data = new CurveData();
				data.DeSerialize(reader);
				healCurves.Add(data);
			}

			ushort customersSize = reader.ReadUInt16();
			customers = new Dictionary<string, CustomerData>(customersSize);
			for (int i = 0; i < customersSize; ++i)
			{
				string key = reader.ReadString();
				CustomerData data = new CustomerData();
				data.DeSerialize(reader);
				customers.Add(key, data);
			}

			ushort dailygoalSize = reader.ReadUInt16();
			dailygoals = new Dictionary<string, DailyGoalData>(dailygoalSize);
			for (int i = 0; i < dailygoalSize; ++i)
			{
				string key = reader.ReadString();
				DailyGoalData data = new DailyGoalData();
				data.DeSerialize(reader);
				dailygoals.Add(key, data);
			}

			// Read in order. GetFameLevel treats position 0 as level 1.
			fameLevels = new List<FameLevelData>(reader.ReadUInt16());
			for (int i = 0; i < fameLevels.Capacity; ++i)
			{
				FameLevelData data = new FameLevelData();
				data.DeSerialize(reader);
				fameLevels.Add(data);
			}

			ushort gemPackagesSize = reader.ReadUInt16();
			gemPackages = new Dictionary<string, GemPackageData>(gemPackagesSize);
			for (int i = 0; i < gemPackagesSize; ++i)
			{
				string key = reader.ReadString();
				GemPackageData data = new GemPackageData();
				data.DeSerialize(reader);
				gemPackages.Add(key, data);
			}

			heroLevels = new List<HeroLevelData>(reader.ReadUInt16());
			for (int i = 0; i < heroLevels.Capacity; ++i)
			{
				HeroLevelData data = new HeroLevelData();
				data.DeSerialize(reader);
				heroLevels.Add(data);
			}

			// BuildImprovements later sizes its unlock index from this table's count.
			ushort improvementsSize = reader.ReadUInt16();
			improvements = new Dictionary<string, ImprovementData>(improvementsSize);
			for (int i = 0; i < improvementsSize; ++i)
			{
				string key = reader.ReadString();
				ImprovementData data = new ImprovementData();
				data.DeSerialize(reader);
				improvements.Add(key, data);
			}

			// BuildItems, BuildRoulette and FindItem all read this table.
			ushort itemSize = reader.ReadUInt16();
			items = new Dictionary<string, ItemData>(itemSize);
			for (int i = 0; i < itemSize; ++i)
			{
				string key = reader.ReadString();
				ItemData data = new ItemData();
				data.DeSerialize(reader);
				items.Add(key, data);
			}

			ushort layoutsStoreFrontSize = reader.ReadUInt16();
			layoutsStoreFront = new Dictionary<string, LayoutRawData>(layoutsStoreFrontSize);
			for (int i = 0; i < layoutsStoreFrontSize; ++i)
			{
				string key = reader.ReadString();
				LayoutRawData data = new LayoutRawData();
				data.DeSerialize(reader);
				layoutsStoreFront.Add(key, data);
			}

			// BuildModules derives the family order used by FindModule from this table.
			ushort moduleSize = reader.ReadUInt16();
			modules = new Dictionary<string, ModuleData>(moduleSize);
			for (int i = 0; i < moduleSize; ++i)
			{
				string key = reader.ReadString();
				ModuleData data = new ModuleData();
				data.DeSerialize(reader);
				modules.Add(key, data);
			}

			ushort powerSize = reader.ReadUInt16();
			powers = new Dictionary<string, PowerData>(powerSize);
			for (int i = 0; i < powerSize; ++i)
			{
				string key = reader.ReadString();
				PowerData data = new PowerData();
				data.DeSerialize(reader);
				powers.Add(key, data);
			}

			ushort questSize = reader.ReadUInt16();
			quests = new Dictionary<string, QuestData>(questSize);
			for (int i = 0; i < questSize; ++i)
			{
				string key = reader.ReadString();
				QuestData data = new QuestData();
				data.DeSerialize(reader);
				quests.Add(key, data);
			}

			// BuildRoulette later lets each of these levels build its own items.
			rouletteLevels = new List<RouletteLevelData>(reader.ReadUInt16());
			for (int i = 0; i < rouletteLevels.Capacity; ++i)
			{
				RouletteLevelData data = new RouletteLevelData();
				data.DeSerialize(reader);
				rouletteLevels.Add(data);
			}

			rouletteStreaks = new List<RouletteStreakData>(reader.ReadUInt16());
			for (int i = 0; i < rouletteStreaks.Capacity; ++i)
			{
				RouletteStreakData data = new RouletteStreakData();
				data.DeSerialize(reader);
				rouletteStreaks.Add(data);
			}

			ushort shopkeeperCustomizationDataSize = reader.ReadUInt16();
			shopkeeperCustomizationsData = new Dictionary<string, ShopkeeperCustomizationData>(shopkeeperCustomizationDataSize);
			for (int i = 0; i < shopkeeperCustomizationDataSize; ++i)
			{
				string uid = reader.ReadString();
				ShopkeeperCustomizationData data = new ShopkeeperCustomizationData();
				data.DeSerialize(reader);
				shopkeeperCustomizationsData.Add(uid, data);
			}

			// GetShopLevelData reads this list with a zero-based index.
			shopLevels = new List<ShopLevelData>(reader.ReadUInt16());
			for (int i = 0; i < shopLevels.Capacity; ++i)
			{
				ShopLevelData data = new ShopLevelData();
				data.DeSerialize(reader);
				shopLevels.Add(data);
			}

			// The four slot tables use the same record type and are read in the fixed order craft,
			// quest, employee, trade, which differs from the order of the Find methods.
			craftSlotLevels = new List<SlotData>(reader.ReadUInt16());
			for (int i = 0; i < craftSlotLevels.Capacity; ++i)
			{
				SlotData data = new SlotData();
				data.DeSerialize(reader);
				craftSlotLevels.Add(data);
			}

			questSlotLevels = new List<SlotData>(reader.ReadUInt16());
			for (int i = 0; i < questSlotLevels.Capacity; ++i)
			{
				SlotData data = new SlotData();
				data.DeSerialize(reader);
				questSlotLevels.Add(data);
			}

			employeeSlotLevels = new List<SlotData>(reader.ReadUInt16());
			for (int i = 0; i < employeeSlotLevels.Capacity; ++i)
			{
				SlotData data = new SlotData();
				data.DeSerialize(reader);
				employeeSlotLevels.Add(data);
			}

			tradeSlotLevels = new List<SlotData>(reader.ReadUInt16());
			for (int i = 0; i < tradeSlotLevels.Capacity; ++i)
			{
				SlotData data = new SlotData();
				data.DeSerialize(reader);
				tradeSlotLevels.Add(data);
			}

			ushort starterPackagesSize = reader.ReadUInt16();
			starterPackages = new Dictionary<string, StarterPackageData>(starterPackagesSize);
			for (int i = 0; i < starterPackagesSize; ++i)
			{
				string key = reader.ReadString();
				StarterPackageData data = new StarterPackageData();
				data.DeSerialize(reader);
				starterPackages.Add(key, data);
			}

			ushort temporaryPowerSize = reader.ReadUInt16();
			temporaryPowers = new Dictionary<string, TemporaryPowerData>(temporaryPowerSize);
			for (int i = 0; i < temporaryPowerSize; ++i)
			{
				string key = reader.ReadString();
				TemporaryPowerData data = new TemporaryPowerData();
				data.DeSerialize(reader);
				temporaryPowers.Add(key, data);
			}

			ushort tutorialsSize = reader.ReadUInt16();
			tutorials = new Dictionary<string, TutorialData>(tutorialsSize);
			for (int i = 0; i < tutorialsSize; ++i)
			{
				string key = reader.ReadString();
				TutorialData data = new TutorialData();
				data.DeSerialize(reader);
				tutorials.Add(key, data);
			}

			// BuildItems reads each worker's starting recipes from this table.
			ushort workerSize = reader.ReadUInt16();
			workers = new Dictionary<string, WorkerData>(workerSize);
			for (int i = 0; i < workerSize; ++i)
			{
				string key = reader.ReadString();
				WorkerData data = new WorkerData();
				data.DeSerialize(reader);
				workers.Add(key, data);
			}

			// The last table in the stream. GetWorkerLevel reads it with a one-based index.
			workerLevels = new List<WorkerLevelData>(reader.ReadUInt16());
			for (int i = 0; i < workerLevels.Capacity; ++i)
			{
				WorkerLevelData data = new WorkerLevelData();
				data.DeSerialize(reader);
				workerLevels.Add(data);
			}
		}

	}
}
