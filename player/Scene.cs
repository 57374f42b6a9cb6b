using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Bellanor;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Headless;

namespace Player
{
	/// <summary>
	/// What the game's scene held: its root objects with their managers, and what the prefabs would tell
	/// the blank placeholders (which fields hold prefabs, which item each list shows).
	/// </summary>
	static class Scene
	{
		static readonly Type[] Managers =
		{
			typeof(EventSystem), typeof(ViewManager), typeof(WindowManager), typeof(AuthManager), typeof(LoadingManager),
			typeof(AssetManager), typeof(FxManager), typeof(SettingsManager), typeof(SoundManager), typeof(InputManager),
			typeof(StartUpManager), typeof(Formulas), typeof(DebugConsole), typeof(CrashHandler), typeof(Help),
			typeof(Pool), typeof(UIPrePool), typeof(LoadingLogger), typeof(InfoPanel), typeof(SortingManager),
		};

		// The item control each list shows, by the control that owns the list.
		static readonly Dictionary<Type, Type> ListItems = new Dictionary<Type, Type>
		{
			{ typeof(AchievementCardsControl), typeof(AchievementCardControl) }, { typeof(HeroCardsControl), typeof(HeroCardControl) },
			{ typeof(ImprovementCardsControl), typeof(ImprovementCardControl) }, { typeof(ModuleCardsControl), typeof(ModuleCardControl) },
			{ typeof(NeighbourCardsControl), typeof(NeighbourCardControl) }, { typeof(TavernCardsControl), typeof(TavernCardControl) },
			{ typeof(WorkerCardsControl), typeof(WorkerCardControl) }, { typeof(InventoryCardsControl), typeof(InventoryItemCardControl) },
			{ typeof(BlueprintsCardsControl), typeof(InventoryItemCardControl) }, { typeof(RepairCardsControl), typeof(InventoryItemCardControl) },
			{ typeof(CityFinderControl), typeof(CityFinderItemControl) }, { typeof(CityInvitesControl), typeof(CityInviteControl) },
			{ typeof(CitySlotsControl), typeof(CitySlotControl) }, { typeof(DetailHeroControl), typeof(DetailHeroSkillControl) },
			{ typeof(DetailShopkeeperAchievementsControl), typeof(DetailShopkeeperAchievementControl) },
			{ typeof(DetailShopkeeperCustomizationsControl), typeof(DetailShopkeeperCustomizationControl) },
			{ typeof(GemPackageItemsControl), typeof(GemPackageItemControl) }, { typeof(InventoryItemUnlocksControl), typeof(InventoryItemUnlockControl) },
			{ typeof(LoginNotificationControl), typeof(LoginNotificationTextControl) }, { typeof(PromotionsControl), typeof(PromotionControl) },
			{ typeof(TradeFiltersControl), typeof(TradeFilterControl) }, { typeof(TradeItemsControl), typeof(TradeItemControl) },
		};

		// The shop ground's nav paths (iso cells, corner to corner): the street's three lanes, from the visitors'
		// start and end cells in ViewShop; the first one crosses the others to the door and goes in, and back.
		static readonly int[][] ShopPaths =
		{
			new[] { 58, 7, 30, 7, 30, 15, 30, 7, 1, 7 }, new[] { 1, 9, 58, 9 }, new[] { 58, 11, 1, 11 },
		};

		public static void Build(Options options)
		{
			PlayerPrefs.path = options.prefs;
			if (options.deviceId != null) SystemInfo.deviceUniqueIdentifier = options.deviceId;

			// The addresses go where the dev options screen reads them.
			var cookie = new Cookie();
			cookie.SetString(Cookie.server, options.server);
			cookie.SetString(Cookie.dataServer, options.data.TrimEnd('/'));
			if (options.chat != null) cookie.SetString(Cookie.chatServer, options.chat);
			cookie.Flush();

			Placeholders.IsPrefabField = IsPrefabField;
			Placeholders.FieldComponent = (f, owner) => f.DeclaringType == typeof(ListView) && f.Name == "itemPrefab" ? ListItem((Component)owner) : null;
			// A walking character is no shop module.
			Placeholders.Lacks = (go, type) => typeof(GameModule).IsAssignableFrom(type) && go.GetComponents<BaseAI>().Length > 0;
			Placeholders.Filled = Complete;

			foreach (var type in Managers)
				Placeholders.Blank(type.Name, false).AddComponent(type);

			var root = Placeholders.Blank("Bootstrap", false);
			root.SetActive(false);
			var build = root.AddComponent<BuildSettings>();
			build.versionBuild = options.build;
			build.targetSettings = new[] { new BuildSettings.TargetSetting { target = LoadingTarget.web, supportBundlesUpdate = true } };
			root.AddComponent<PersistentDataManager>();
			var bootstrap = root.AddComponent<Bootstrap>();
			bootstrap.Languages.AddRange(Languages(Path.Combine(options.DataFolder, "lang")));
			root.SetActive(true);
		}

		// The text assets the build embedded: English first, as the fallback.
		static IEnumerable<TextAsset> Languages(string folder)
		{
			if (!Directory.Exists(folder)) return new TextAsset[0];
			return Directory.GetFiles(folder)
				.OrderBy(f => f.EndsWith("_en") ? 0 : 1).ThenBy(f => f, StringComparer.Ordinal)
				.Select(f => new TextAsset(File.ReadAllBytes(f)) { name = Path.GetFileName(f) });
		}

		static Type ListItem(Component list)
		{
			for (var t = list.transform.parent; t != null; t = t.parent)
				foreach (var c in t.GetComponents<Component>())
					if (ListItems.TryGetValue(c.GetType(), out var item)) return item;
			return null;
		}

		// What prefabs hold beyond what their fields say.
		static void Complete(Component c)
		{
			switch (c)
			{
				case PlayerHudControl hud: // the player's level and energy, on the player and energy buttons
					hud.buttonPlayer.gameObject.AddComponent<FameControl>();
					hud.buttonEnergy.gameObject.AddComponent<EnergyControl>();
					break;
				case InventoryFiltersControl filters: // a filter button's name ends with "_" and its filter
					filters.allOrRecentBtn.name = "filter_all";
					filters.favOrChestBtn.name = "filter_fav";
					break;
				case Ground ground:
					foreach (var cells in ShopPaths)
					{
						var path = new GameObject("path");
						path.transform.SetParent(ground.NavMeshRoot, false);
						for (int i = 0; i < cells.Length; i += 2)
						{
							var node = new GameObject("node");
							node.transform.SetParent(path.transform, false);
							node.AddComponent<IsoPlacement>().isoPos = new Vector2i(cells[i], cells[i + 1]);
						}
					}
					break;
			}
		}

		static bool IsPrefabField(FieldInfo f)
		{
			return f.Name.IndexOf("prefab", StringComparison.OrdinalIgnoreCase) >= 0
				|| f.DeclaringType == typeof(PopupsControls)
				|| (f.DeclaringType == typeof(SettingsControl) && f.Name == "gameOptionsControl");
		}
	}
}
