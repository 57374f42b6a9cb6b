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

		// The shopkeeper's colour tables: their colour family, and the colour ShopkeeperPartsContainer falls back to.
		static readonly Dictionary<string, string[]> ShopkeeperColors = new Dictionary<string, string[]>
		{
			{ "ShopkeeperSkinColors", new[] { "color_skin", "color_skin_white" } }, { "ShopkeeperHairColors", new[] { "color_hair", "color_hair_orange" } },
			{ "ShopkeeperShirtColors", new[] { "color_shirt", "color_shirt_green" } }, { "ShopkeeperPantsColors", new[] { "color_pants", "color_pants_white" } },
			{ "ShopkeeperEyesColors", new[] { "color_eyes", "color_eyes_black" } },
		};

		// The names TextMeshProControl.SetMaterial is called with.
		static readonly string[] TextMaterials = { "normal", "disabled", "red", "blue", "set", "city", "boosted", "notboosted", "setboosted", "leader", "unique" };

		public static void Build(Options options)
		{
			PlayerPrefs.path = options.prefs;
			if (options.deviceId != null) SystemInfo.deviceUniqueIdentifier = options.deviceId;

			// The addresses go where the dev options screen reads them.
			string data = options.data.TrimEnd('/');
			var cookie = new Cookie();
			cookie.SetString(Cookie.server, options.server);
			cookie.SetString(Cookie.dataServer, data);
			if (options.chat != null) cookie.SetString(Cookie.chatServer, options.chat);
			cookie.Flush();
			// The promotions' fixed address (StartUpManager) is served from the data address, like a hosts file.
			WWW.hostMap["https://promotions-data.example/data/"] = data + "/";

			Placeholders.IsPrefabField = IsPrefabField;
			// A world object is tapped through InputManager (click presses it the same way). A window stack's click catcher,
			// up while the views change or a window closes, takes every tap meanwhile: the screen shows it while it is up.
			Engine.IsClickable = c => c is InputBehaviour || c is UnityEngine.UI.Image i && i.GetComponentInParent<WindowStackManager>()?.clickCatcher == i;
			// A list's item control; a sprite loader on a UI control (the detail and popup windows) loads into an Image.
			Placeholders.FieldComponent = (f, owner) => f.DeclaringType == typeof(ListView) && f.Name == "itemPrefab" ? ListItem((Component)owner)
				: f.FieldType == typeof(SpriteLoader) ? typeof(ImageLoader) : null;
			// A walking character, or a sorted sprite asked after its IsoSorting (a module's GameModule comes first), is no shop
			// module; a tutorial's highlight glow (an animator flag) is on no blank.
			Placeholders.Lacks = (go, type) => typeof(GameModule).IsAssignableFrom(type) && go.GetComponents<BaseAI>().Length + go.GetComponents<IsoSorting>().Length > 0 || type == typeof(UIHighlight)
				|| type == typeof(Canvas) && !HoldsCanvas(go) || type == typeof(UnityEngine.UI.Button) && go.GetComponents<InputBehaviour>().Length > 0;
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
			// The data's fixed address outside the dev options (it names the build) is served from the data address too.
			WWW.hostMap[Game.DATA_DEFAULT_SERVER + "/"] = data + "/";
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
			if (c is View view && view.GetComponents<Canvas>().Length == 0) // a view is a canvas with its camera
				view.gameObject.AddComponent<Canvas>().worldCamera = Child<Camera>(view, "viewCamera");
			// The six quality materials (0..5) of a control's quality-indexed material arrays, and the shield glow colours by quality.
			foreach (var f in c.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
			{
				if (f.FieldType == typeof(Material[]) && f.Name.IndexOf("qualit", StringComparison.OrdinalIgnoreCase) >= 0 && ((Material[])f.GetValue(c)).Length == 0)
					f.SetValue(c, Enumerable.Range(0, InventoryItem.QUALITYCOUNT).Select(q => new Material { name = "quality" + q }).ToArray());
				else if (f.FieldType == typeof(Color[]) && f.Name == "shieldGlowColors" && ((Color[])f.GetValue(c)).Length == 0)
					f.SetValue(c, new Color[InventoryItem.QUALITYCOUNT]);
			}
			if (c is ViewShop shop) // the four arrows around a selected module (the shop is a view too: see below)
				for (int i = 0; i < 4; i++) Child<IsoSorting>(shop.moveArrowsRoot, "moveArrow");
			switch (c)
			{
				case PlayerHudControl hud: // the level and energy on their buttons, the settings button, gold and gems in their panel
					hud.buttonPlayer.gameObject.AddComponent<FameControl>();
					hud.buttonEnergy.gameObject.AddComponent<EnergyControl>();
					hud.buttonSettings.onClick.AddPersistentListener(hud.OnSettings);
					hud.buttonRankings.onClick.AddPersistentListener(hud.OnRankings);
					hud.exitScreenshotButton.gameObject.SetActive(false); // shown by the screenshot mode only
					hud.textGold.transform.SetParent(hud.panelGold, false);
					hud.textGems.transform.SetParent(hud.panelGold, false);
					break;
				case InventoryFiltersControl filters: // a filter button's name ends with "_" and its filter; the group holds the two fixed ones and one per item type
					filters.allOrRecentBtn.name = "filter_all";
					filters.favOrChestBtn.name = "filter_fav";
					var filterToggles = new List<ButtonToggleController> { filters.allOrRecentBtn, filters.favOrChestBtn };
					foreach (var type in InventoryItem.ITEM_TYPES.Values.SelectMany(x => x).Append("si"))
					{
						var filter = Placeholders.Blank("filter_" + type, false);
						filter.transform.SetParent(filters.toggleGroup.transform, false);
						filterToggles.Add(filter.GetComponent<ButtonToggleController>());
					}
					foreach (var toggle in filterToggles) toggle.GetComponent<InventoryFilterControl>();
					UnityEngine.Object.DestroyImmediate(filters.toggleGroup.selected.gameObject);
					filters.toggleGroup.toggles = filterToggles.ToArray();
					filters.toggleGroup.selected = filters.allOrRecentBtn;
					break;
				case PromotionTemplateData data: // a promotion template: a title, a text and an action button
					var template = data.gameObject.AddComponent<PromotionTemplateControl>();
					template.texts = new[] { Child<TMPro.TextMeshProUGUI>(data, "title"), Child<TMPro.TextMeshProUGUI>(data, "body") };
					template.actions = new[] { Child<UnityEngine.UI.Button>(data, "action") };
					break;
				case InfoPanel info: // the scene's info panel: its lines of text, reused in turn
					info.lines = Enumerable.Range(0, 3).Select(i =>
					{
						var line = Child<TMPro.TextMeshProUGUI>(info, "infoLine" + i).gameObject;
						line.AddComponent<Animation>();
						return line.AddComponent<InfoLine>();
					}).ToArray();
					break;
				case UnlockTreeControl tree: // the unlock tree's close button
					Child<UnityEngine.UI.Button>(tree, "closeTree").onClick.AddPersistentListener(tree.OnClose);
					break;
				case ShopHudControl shopHud: // the workshop's fusion button; the tavern's and the city's parts, each in its content (the city's hidden until reachable), the town hall's repair on its button
					shopHud.fusionBtn.onClick.AddPersistentListener(shopHud.OnFusion);
					foreach (var part in new Component[] { shopHud.TavernButton, shopHud.tavernNotification }) part.transform.SetParent(shopHud.TavernContent, false);
					foreach (var part in new Component[] { shopHud.CityButton, shopHud.TutInvestButton }) part.transform.SetParent(shopHud.CityContent, false);
					shopHud.cityNotification.transform.SetParent(shopHud.CityButton.transform, false);
					foreach (var part in new Component[] { shopHud.topLabel, shopHud.btnLabel, shopHud.progressLabel }) part.transform.SetParent(shopHud.TutInvestButton.transform, false);
					break;
				case DetailBuildingControl building: // the tabs (boosts first) and the panels they show, each with its parts; three slots a kind of boost
					foreach (var part in new Component[] { building.investGoldButton, building.investGemsButton, building.investmentGoldButton, building.investmentGemsButton, building.investmentSlider,
						building.investmentTipText, building.investmentDescription, building.investmentCurrency, building.investmentOverButton, building.confirmControl })
						part.transform.SetParent(building.investmentPanel, false);
					foreach (var part in new Component[] { building.nextLevelTitle, building.nextLevelLevel, building.nextLevelDescription, building.nextLevelNewBackground, building.nextLevelImage,
						building.nextLevelImageDescription })
						part.transform.SetParent(building.nextLevelPanel, false);
					foreach (var part in new Component[] { building.collectiveTitle, building.collectiveDescription }) part.transform.SetParent(building.collectivePanel, false);
					foreach (var part in new Component[] { building.individualTitle, building.individualDescription }) part.transform.SetParent(building.individualPanel, false);
					BoostSlots(building.collectivePanel, "collectiveBoost", out building.collectivesBoosts, out building.collectivesImages, out building.collectivesDescriptions);
					BoostSlots(building.individualPanel, "individualBoost", out building.individualsBoosts, out building.individualsImages, out building.individualsDescriptions);
					foreach (var part in new Component[] { building.unlockContent, building.unlockLayout, building.unlockScroll }) part.transform.SetParent(building.unlockPanel, false);
					foreach (var part in new Component[] { building.investorsContent, building.investorsLayout, building.investorsScroll }) part.transform.SetParent(building.investorsPanel, false);
					building.buildingTimerText.transform.SetParent(building.buildingTimerContent, false);
					var buildingTabs = Child<ButtonsToggleController>(building, "tabs");
					buildingTabs.toggles = new[] { building.buildingBoostsButton, building.buildingNextLevelButton, building.buildingTopInvestorsButton };
					buildingTabs.selected = building.buildingBoostsButton;
					break;
				case DetailShopkeeperControl shopkeeper: // the user's own four tabs (in the user's panel), one at a time; the mayor's settings in the mayor's tab
					foreach (var part in new Component[] { shopkeeper.toggles, shopkeeper.infoTabButton, shopkeeper.achievementsTabButton, shopkeeper.avatarTabButton, shopkeeper.mayorTabButton,
						shopkeeper.infoTab, shopkeeper.achievementTab, shopkeeper.avatarTab, shopkeeper.mayorTab })
						part.transform.SetParent(shopkeeper.userPanel, false);
					UnityEngine.Object.DestroyImmediate(shopkeeper.toggles.selected.gameObject);
					shopkeeper.toggles.toggles = new[] { shopkeeper.infoTabButton, shopkeeper.achievementsTabButton, shopkeeper.avatarTabButton, shopkeeper.mayorTabButton };
					BlankChild<DetailShopkeeperMayorControl>(shopkeeper.mayorTab, "mayorControl");
					// the statistics in the info tab, the achievements in theirs; the avatar's filters, list and buy button in its tab (the shopkeeper's
					// preview stays in view, a city member's too), one filter and one gender at a time, its gems confirmation in place; a member's card in its panel
					BlankChild<DetailShopkeeperInfoControl>(shopkeeper.infoTab, "infoControl");
					var achievements = BlankChild<DetailShopkeeperAchievementsControl>(shopkeeper.achievementTab, "achievementsControl");
					UnityEngine.Object.DestroyImmediate(achievements.tabButton.gameObject);
					achievements.tabButton = shopkeeper.achievementsTabButton;
					var avatar = shopkeeper.skCustomizationsControl;
					foreach (var part in new Component[] { avatar.hatButton, avatar.eyewearsButton, avatar.capeButton, avatar.colorButton, avatar.armsButton, avatar.listView, avatar.buyButton })
						part.transform.SetParent(shopkeeper.avatarTab, false);
					UnityEngine.Object.DestroyImmediate(avatar.tabButton.gameObject);
					avatar.tabButton = shopkeeper.avatarTabButton;
					var avatarFilters = Child<ButtonsToggleController>(shopkeeper.avatarTab, "filters");
					avatarFilters.toggles = new[] { avatar.colorButton, avatar.hatButton, avatar.eyewearsButton, avatar.capeButton, avatar.armsButton };
					avatarFilters.selected = avatar.colorButton;
					Child<ButtonsToggleController>(avatar, "genders").toggles = new[] { avatar.maleButton, avatar.femaleButton };
					InlineConfirm(avatar.confirmControl);
					shopkeeper.skCityMemberControl.transform.SetParent(shopkeeper.cityMemberPanel, false);
					break;
				case FusionControl fusion: // the five ingredient buttons, start (or complete), clear, exit
					fusion.ingredient1Button.onClick.AddPersistentListener(fusion.AddIngredient1);
					fusion.ingredient2Button.onClick.AddPersistentListener(fusion.AddIngredient2);
					fusion.ingredient3Button.onClick.AddPersistentListener(fusion.AddIngredient3);
					fusion.ingredient4Button.onClick.AddPersistentListener(fusion.AddIngredient4);
					fusion.ingredient5Button.onClick.AddPersistentListener(fusion.AddIngredient5);
					fusion.startButton.onClick.AddPersistentListener(fusion.StartFusion);
					fusion.clearButton.onClick.AddPersistentListener(fusion.ClearIngredients);
					fusion.exitButton.onClick.AddPersistentListener(fusion.onCancelExit);
					break;
				case ItemControl item: // the quality effects (qualities 1 to 5) of each size
					foreach (var effects in new[] { item.qualitiesFxTiny, item.qualitiesFxSmall, item.qualitiesFxRegular, item.qualitiesFxBig })
						for (int i = 0; i < effects.Length; i++) effects[i] ??= Placeholders.Blank("qualityFx" + (i + 1), true);
					break;
				case TextMeshProControl text: // the font materials the code switches to by name
					text.materialsInfo = TextMaterials.Select(n => new TextMeshProControl.MaterialInfo { name = n, mat = new Material { name = n } }).ToArray();
					break;
				case WindowManager windows: // the HUD and each window stack draw on a canvas of their own, seen by their own camera
					windows.baseCanvas = windows.gameObject.AddComponent<Canvas>();
					windows.baseCanvas.worldCamera = windows.baseCamera;
					break;
				case WindowStackManager stack: // its click catcher is down until the views change or a window closes
					stack.baseCanvas = stack.gameObject.AddComponent<Canvas>();
					stack.baseCanvas.worldCamera = stack.baseCamera;
					stack.clickCatcher.gameObject.SetActive(false);
					break;
				case Tutorial tutorial: // a tutorial's dialogue, objective and goals
					TutorialScripts.Fill(tutorial);
					break;
				case ViewCheats cheats: // the dev console: give buttons, a line for any cheat, crash, close
					Child<UnityEngine.UI.Button>(cheats, "giveGold").onClick.AddPersistentListener<int>(cheats.AddGold, 10000);
					Child<UnityEngine.UI.Button>(cheats, "giveGems").onClick.AddPersistentListener<int>(cheats.AddGems, 100);
					Child<UnityEngine.UI.Button>(cheats, "giveGemFountain").onClick.AddPersistentListener<int>(cheats.AddGems, 3000);
					Child<UnityEngine.UI.Button>(cheats, "giveStarterPack").onClick.AddPersistentListener<string>(cheats.AddPackage, "starter");
					Child<UnityEngine.UI.InputField>(cheats, "cheatLine").onEndEdit.AddPersistentListener(cheats.ExecuteCheat);
					Child<UnityEngine.UI.Button>(cheats, "testGooglePlayReceipt").onClick.AddPersistentListener(cheats.TestGooglePlayPurchaseVerification);
					Child<UnityEngine.UI.Button>(cheats, "testITunesReceipt").onClick.AddPersistentListener(cheats.TestITunesPurchaseVerification);
					Child<UnityEngine.UI.Button>(cheats, "crash").onClick.AddPersistentListener(cheats.Crash);
					Child<UnityEngine.UI.Button>(cheats, "closeCheats").onClick.AddPersistentListener(cheats.CloseWindow);
					break;
				case ChatControl chat: // the first-open warning's text on its button; the tabs' unread marks, hidden until a line comes
					chat.warningText.transform.SetParent(chat.warningButton.transform, false);
					foreach (var mark in new[] { chat.worldNotificationImage, chat.cityNotificationImage })
					{
						mark.sprite = new Sprite { name = "unread" };
						mark.gameObject.SetActive(false);
					}
					break;
				case ChatPlayerControl chatLine: // a chat line's options in their panel, shown once the line is selected; the mayor's crown hidden
					foreach (var part in new Component[] { chatLine.visitButton, chatLine.inviteButton, chatLine.reportButton }) part.transform.SetParent(chatLine.optionsPanel, false);
					chatLine.optionsPanel.gameObject.SetActive(false);
					chatLine.mayorIcon.gameObject.SetActive(false);
					break;
				case SettingsControl settings: // the setup tab holds the sound, language and help rows; the tabs are one group, setup shown first
					foreach (var row in new Component[] { settings.soundBar, settings.musicBar, settings.soundText, settings.musicText, settings.volumeText, settings.languageText,
						settings.languagesPanel, settings.languageToggler, settings.screenshotButton, settings.faqButton, settings.contactUsButton })
						row.transform.SetParent(settings.setupPanel, false);
					foreach (var panel in new[] { settings.gameOptionsPanel, settings.connectionPanel, settings.notificationsPanel }) panel.gameObject.SetActive(false);
					var tabs = Child<ButtonsToggleController>(settings, "tabs");
					tabs.toggles = new[] { settings.setupTabButton, settings.gameOptionsTabButton, settings.connectionOptionsTabButton, settings.notificationsTabButton };
					tabs.selected = settings.setupTabButton;
					UnityEngine.Object.DestroyImmediate(settings.languageToggler.selected.gameObject);
					break;
				case SettingsGameOptionsControl options: // check boxes with their check marks; the fullscreen row in its panel
					foreach (var box in new[] { options.craftVisionToggle, options.fullscreenToggle, options.multicraftToggle, options.cityChatNotificationToggle,
						options.worldChatNotificationToggle, options.refillEnergyPromptToggle })
						box.isSingleToggle = true;
					foreach (var mark in new[] { options.craftVisionCheckmark, options.fullscreenCheckmark, options.multicraftCheckmark, options.cityChatNotificationCheckmark,
						options.worldChatNotificationCheckmark, options.refillEnergyPromptCheckmark })
						mark.sprite = new Sprite { name = "checkmark" };
					foreach (var part in new Component[] { options.fullscreenToggle, options.fullscreenCheckmark, options.fullscreenText })
						part.transform.SetParent(options.fullscreenPanel, false);
					break;
				case ToggleSettingControl row: // a check box with its check mark
					row.settingToggle.isSingleToggle = true;
					row.checkmark.sprite = new Sprite { name = "checkmark" };
					break;
				case SettingsControlAuth auth: // a check box: linked or not
					auth.authToggleButton.isSingleToggle = true;
					break;
				case ChestControl chest: // the five chest tiers of data.Chests, wood to magic: a toggle (DropChest(tier)) with its picture and lock text
					chest.chestsButtons = new ButtonToggleController[5];
					chest.chestsImages = new UnityEngine.UI.Image[5];
					chest.chestsLocked = new TMPro.TextMeshProUGUI[5];
					for (int i = 0; i < 5; i++)
					{
						chest.chestsButtons[i] = BlankChild<ButtonToggleController>(chest.chestsButtonsPanel, "chestTier" + i);
						chest.chestsButtons[i].onClick.AddPersistentListener<int>(chest.DropChest, i);
						chest.chestsImages[i] = chest.chestsButtons[i].GetComponent<UnityEngine.UI.Image>();
						chest.chestsLocked[i] = Child<TMPro.TextMeshProUGUI>(chest.chestsButtons[i], "locked");
					}
					InlineConfirm(chest.confirmControl);
					break;
				case RouletteControl roulette: // five steps of the streak; the skip button shows while a prize is shown
					roulette.streakItems = Enumerable.Range(0, 5).Select(i => BlankChild<RouletteStreakItemControl>(roulette, "streak" + i)).ToArray();
					roulette.skipButton.gameObject.SetActive(false);
					InlineConfirm(roulette.confirmControl);
					break;
				case TradeDetailControl trade: // the creation panel (offer or request?) and the trade's panel, priced in gold or gems, one at a time
					foreach (var part in new Component[] { trade.creationTitle, trade.creationOfferButton, trade.creationRequestButton }) part.transform.SetParent(trade.creationPanel, false);
					foreach (var part in new Component[] { trade.title1, trade.title2, trade.itemContent, trade.infoButton, trade.qualityTitle, trade.qualityText, trade.qualityPlus, trade.qualityMinus,
						trade.amountTitle, trade.amount, trade.amountPlus, trade.amountMinus, trade.amountInput, trade.amountText, trade.quantityTitle, trade.quantityText, trade.quantityPlus,
						trade.quantityMinus, trade.currencyTitle, trade.currencyGold, trade.currencyGems, trade.amountOtherTitle, trade.amountOther, trade.amountOtherGold, trade.amountOtherGems,
						trade.inStockTitle, trade.inStock, trade.bestTitle, trade.best, trade.bestGold, trade.bestGems, trade.onTradeTitle, trade.onTrade, trade.createButton, trade.cancelButton })
						part.transform.SetParent(trade.detailPanel, false);
					var currency = Child<ButtonsToggleController>(trade.detailPanel, "currency");
					currency.toggles = new[] { trade.currencyGold, trade.currencyGems };
					currency.selected = trade.currencyGold;
					break;
				case TradingSlotControl tradeSlot: // its panels: active (the item or the call to action), proceeds to collect (an offer's coins, a request's items), cooldown
					foreach (var part in new Component[] { tradeSlot.itemContent, tradeSlot.idleText }) part.transform.SetParent(tradeSlot.activePanel, false);
					tradeSlot.quantityText.transform.SetParent(tradeSlot.quantityPanel.transform, false);
					foreach (var part in new Component[] { tradeSlot.offerCurrency, tradeSlot.offerQuantity }) part.transform.SetParent(tradeSlot.offerGatherPanel, false);
					foreach (var part in new Component[] { tradeSlot.requestItemContent, tradeSlot.requestQuantity }) part.transform.SetParent(tradeSlot.requestGatherPanel, false);
					foreach (var part in new Component[] { tradeSlot.offerGatherPanel, tradeSlot.requestGatherPanel }) part.transform.SetParent(tradeSlot.gatherPanel, false);
					foreach (var part in new Component[] { tradeSlot.cooldownTitle, tradeSlot.cooldownText }) part.transform.SetParent(tradeSlot.cooldownPanel, false);
					break;
				case TradeItemControl tradeItem: // the count held, shown for requests
					tradeItem.inventoryQuantity.transform.SetParent(tradeItem.inventoryPanel, false);
					break;
				case TradeConfirmation tradeConfirmation: // the level gems need, shown when it's lacking; the gems confirmation in place
					tradeConfirmation.gemsMinLevel.transform.SetParent(tradeConfirmation.gemsMinLevelContent, false);
					tradeConfirmation.gemsMinLevelContent.gameObject.SetActive(false);
					InlineConfirm(tradeConfirmation.confirmControl);
					break;
				case PlayerLevelUpPopupControl levelUp: // its animator, on the popup, plays the level-up in (its clip's event shows the new level), then rests in AnimFinished, where the popup may close
					UnityEngine.Object.DestroyImmediate(levelUp.animator.gameObject);
					levelUp.animator = levelUp.gameObject.AddComponent<Animator>();
					levelUp.animator.runtimeAnimatorController = new RuntimeAnimatorController { name = "PlayerLevelUp", defaultState = "LevelUp", exitTransitions = { { "LevelUp", "AnimFinished" } },
						events = { { "LevelUp", "levelUpText" } } };
					break;
				case RouletteItemControl slot: // a wheel slot's animator rests in its None state (Won and Lost run from it and back)
					slot.animator.runtimeAnimatorController = new RuntimeAnimatorController { name = "RouletteItem", defaultState = "None" };
					break;
				case RouletteObjControl wheel: // the wheel's twelve slots
					wheel.itemContent = Enumerable.Range(1, 12).Select(i => (RectTransform)new GameObject("slot" + i).transform).ToArray();
					foreach (var slot in wheel.itemContent) slot.SetParent(wheel.transform, false);
					break;
				case RectTransform presets when presets.parent == null && ShopkeeperColors.ContainsKey(presets.name):
					// a shopkeeper colour table: a preset (a renderer and its material) named after each colour of its family, and the rig's default
					foreach (var uid in Game.instance.data.ShopkeeperCustomizationsByFamily[ShopkeeperColors[presets.name][0]].Select(x => x.uid).Append(ShopkeeperColors[presets.name][1]).Distinct())
						Child<Renderer>(presets, uid).sharedMaterial = new Material { name = uid };
					break;
				case RectTransform layout when layout.parent == null && (layout.name == "Tavern1" || layout.name == "Tavern2" || layout.name == "Tavern3"):
					// a tavern's room (heroes and patrons) with the bar along its far side (the barman), in its NavMesh (editor markers, hidden)
					var navMesh = new GameObject("NavMesh").transform;
					navMesh.SetParent(layout, false);
					navMesh.gameObject.SetActive(false);
					for (int x = 20; x < 35; x++)
						for (int y = 20; y < 36; y++)
						{
							var cell = new GameObject("node");
							cell.transform.SetParent(navMesh, false);
							cell.AddComponent<IsoPlacement>().isoPos = new Vector2i(x, y);
							var info = cell.AddComponent<NavMeshInfo>();
							info.spawnable = true;
							info.id = y == 35 ? eFloorId.eBarMan : eFloorId.eTavern;
						}
					break;
				case InventoryItemCardControl card: // the break chance's colours: adequate, a little, far below, below the adequacy threshold
					card.breakChanceMaterials = new[] { "breakGood", "breakFair", "breakBad", "breakPoor" }.Select(m => new Material { name = m }).ToArray();
					break;
				case QuestResultControl questResult: // the heal-all and loot-all gem confirmations, in place
					InlineConfirm(questResult.healConfirm);
					InlineConfirm(questResult.lootAllConfirm);
					break;
				case TavernHudControl tavernHud: // the city button in a panel of its own (hidden while the city is closed)
					Row(tavernHud, tavernHud.city);
					break;
				case NeighbourCardControl neighbourCard: // the member's head goes in a plain holder (it holds no head of its own while hidden)
					var headRoot = new GameObject(neighbourCard.headRoot.name);
					headRoot.transform.SetParent(neighbourCard.headRoot.parent, false);
					UnityEngine.Object.DestroyImmediate(neighbourCard.headRoot.gameObject);
					neighbourCard.headRoot = (RectTransform)headRoot.transform;
					break;
				case ViewCityMap cityMap: // a street across the city's map (the buildings' paths), which heroes walk
					var cityStreet = new GameObject("path");
					cityStreet.transform.SetParent(cityMap.pathsRoot.transform, false);
					foreach (float x in new[] { -450f, 450f })
					{
						var node = new GameObject("node");
						node.transform.SetParent(cityStreet.transform, false);
						node.transform.localPosition = new Vector3(x, -100f, 0f);
					}
					break;
				case ViewTavern tavern: // the street into the tavern's door
					var street = new GameObject("path");
					street.transform.SetParent(tavern.pathsRoot, false);
					foreach (int y in new[] { 4, 19 })
					{
						var node = new GameObject("node");
						node.transform.SetParent(street.transform, false);
						node.AddComponent<IsoPlacement>().isoPos = new Vector2i(27, y);
					}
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
					Child<Grass>(ground, "grass"); // the lawn: a tap on it ends a module's selection
					break;
				case ModuleFiltersControl moduleFilters: // the nine tabs in the order of their labels: a toggle named "filter_" and its key
					var moduleTabs = new[] { ModuleFiltersControl.T_WORKSTATIONS, ModuleFiltersControl.T_RESOURCES, ModuleFiltersControl.T_STORAGE, ModuleFiltersControl.T_RACKS,
						ModuleFiltersControl.T_FLOOR, ModuleFiltersControl.T_OBJECT, ModuleFiltersControl.T_WALL, ModuleFiltersControl.T_EXTERIOR, ModuleFiltersControl.T_LIMBO }
						.Select(key => BlankChild<ButtonToggleController>(moduleFilters.toggleGroup, "filter_" + key)).ToArray();
					foreach (var tab in moduleTabs) tab.GetComponent<ModuleFilterControl>();
					UnityEngine.Object.DestroyImmediate(moduleFilters.toggleGroup.selected.gameObject);
					moduleFilters.toggleGroup.toggles = moduleTabs;
					moduleFilters.toggleGroup.selected = moduleTabs[0];
					break;
				case GameModule module: // its root prefab's parts (the animations it plays, the upgrade panel), found by GetComponentInParent
					module.gameObject.AddComponent<Animation>();
					module.gameObject.AddComponent<GameModuleRoot>();
					break;
				case IsoCamera camera when camera.transform.parent.GetComponents<ViewShop>().Length > 0: // the shop's camera: over its floor, within its 60x60 lot
					camera.cameraRect = new Rect(-80f, 0f, 160f, 92f);
					camera.transform.localPosition = Floor.xUnitVector * 30 + Floor.yUnitVector * 22;
					break;
				case ViewDialog dialog: // no dialog of its own: OnViewInit clones dialogPrefab into dialogControl
					UnityEngine.Object.DestroyImmediate(dialog.dialogControl.gameObject);
					break;
				case DialogControl d: // each action in a row (the code shows or hides a button's parent) of the buyer's or the seller's buttons, in the action panel; the item in the item panel
					Row(d.buyerButtons, d.sellButton, d.sellEnergy);
					Row(d.buyerButtons, d.surchargeButton, d.surchargeEnergy);
					Row(d.buyerButtons, d.discountButton, d.discountEnergy);
					Row(d.buyerButtons, d.suggestButton, d.suggestLongPress, d.suggestContent, d.suggestEnergy, d.suggestHoldToChange);
					Row(d.buyerButtons, d.buyerComplimentButton, d.buyerComplimentEnergyGain, d.buyerComplimentEnergySeparation, d.buyerComplimentEnergyLoss);
					Row(d.buyerButtons, d.buyerRefuseButton, d.buyerRefuseHeartEnergy);
					Row(d.sellerButton, d.buyButton, d.buyEnergy);
					Row(d.sellerButton, d.bargainButton, d.bargainEnergy);
					Row(d.sellerButton, d.sellerComplimentButton, d.sellerComplimentEnergyGain, d.sellerComplimentEnergySeparation, d.sellerComplimentEnergyLoss);
					Row(d.sellerButton, d.sellerRefuseButton, d.sellerRefuseHeartEnergy);
					foreach (var part in new Component[] { d.actionText, d.energyText, d.buyerButtons, d.sellerButton }) part.transform.SetParent(d.actionPanel, false);
					foreach (var part in new Component[] { d.itemName, d.goldText, d.buyerItemContent, d.sellerItemContent, d.infoButton }) part.transform.SetParent(d.itemPanel, false);
					break;
			}
		}

		// A panel's slots for boosts: each a row with its picture and its text.
		static void BoostSlots(Component panel, string name, out RectTransform[] slots, out ImageLoader[] images, out TMPro.TextMeshProUGUI[] texts)
		{
			slots = new RectTransform[3];
			images = new ImageLoader[3];
			texts = new TMPro.TextMeshProUGUI[3];
			for (int i = 0; i < 3; i++)
			{
				slots[i] = (RectTransform)new GameObject(name + i).transform;
				slots[i].SetParent(panel.transform, false);
				images[i] = BlankChild<ImageLoader>(slots[i], "image");
				texts[i] = Child<TMPro.TextMeshProUGUI>(slots[i], "text");
			}
		}

		// A row of parts under parent, named after the first.
		static void Row(Component parent, params Component[] parts)
		{
			var row = new GameObject(parts[0].name + "Row");
			row.transform.SetParent(parent.transform, false);
			foreach (var part in parts) part.transform.SetParent(row.transform, false);
		}

		// The canvases of the scene and prefabs: those of the canvas fields, and of the world-space bars.
		static bool HoldsCanvas(GameObject go)
		{
			return go.name == "baseCanvas" || go.name == "uiCamera" || go.GetComponents<WorkerXpControl>().Length + go.GetComponents<ModuleUpgradeControl>().Length > 0;
		}

		static T Child<T>(Component parent, string name) where T : Component
		{
			var child = new GameObject(name);
			child.transform.SetParent(parent.transform, false);
			return child.AddComponent<T>();
		}

		// A gems confirmation shown in place (not as a popup): hidden until asked, with no cancel button.
		static void InlineConfirm(ConfirmGemsPurchaseControl confirm)
		{
			confirm.gameObject.SetActive(false);
			UnityEngine.Object.DestroyImmediate(confirm.cancelButton.gameObject);
		}

		// A blank child (its serialised fields filled, as a prefab's are) holding T.
		static T BlankChild<T>(Component parent, string name) where T : Component
		{
			var child = Placeholders.Blank(name, false);
			child.transform.SetParent(parent.transform, false);
			return child.AddComponent<T>();
		}

		static bool IsPrefabField(FieldInfo f)
		{
			return f.Name.IndexOf("prefab", StringComparison.OrdinalIgnoreCase) >= 0
				|| f.DeclaringType == typeof(PopupsControls)
				|| (f.DeclaringType == typeof(SettingsControl) && f.Name == "gameOptionsControl");
		}
	}
}
