/*
 * Turns a fixed table into the objective key, dialogue events and goals that Fill writes onto a
 * Tutorial, choosing the entry by the tutorial object's name. Fill copies the objective key and
 * splits each dialogue line into a speaker, a text key and optional parameters. It then turns each
 * goal string into a typed goal. Who maps a dialogue line's speaker letter to a bubble kind. The
 * table is static and read-only, and Fill only appends to the tutorial's lists.
 */
using System.Collections.Generic;
using Bellanor;

namespace Player
{
	/// <summary>
	/// What the tutorial prefabs held beyond their fields: each one's objective text, its dialogue (the bubbles of
	/// the guide) and its goals (the objects it points at; a click on the last one ends it).
	/// </summary>
	static class TutorialScripts
	{
		// Prefab name → objective text key (null: none, the tutorial ends with its dialogue); dialogue lines
		// "who:text key[?params]" (L left, l left low, R right, B barman, C carpenter, H highlight); goals: object
		// names (a click on the last one ends the tutorial), or one goal of a kind the objectives panel follows:
		// "unlock:item uid", "level:player level", "worker:uid=level" (a lone goal is always of a kind, so a lone
		// click goal is given twice).
		static readonly Dictionary<string, (string goal, string[] intro, string[] goals)> Scripts = new Dictionary<string, (string, string[], string[])>
		{
			// The first steps, in order (tutorials.json "order").
			{ "TutorialCraftFirstItem", ("tuto_craft_knife_goal", new[] { "L:tuto_craft_knife_1", "L:tuto_craft_knife_2" },
				new[] { "CraftingSlotControl0", "InventoryItemCardControl_Craft_knife/selectionButton" }) },
			{ "TutorialCollectKnife", ("tuto_collect_knife_goal", new[] { "L:tuto_collect_knife_1" }, new[] { "CraftingSlotControl0", "CraftingSlotControl0" }) },
			{ "TutorialUnlockCraftSlot", ("tuto_unlock_slot_goal", new[] { "L:tuto_unlock_slot_1", "L:tuto_unlock_slot_2?giveGems=1" },
				new[] { "CraftingSlotControl2/lockedButton", "BuyWithGemsCraftSlotButton" }) },
			{ "TutorialSellItem", ("tuto_sell_item_goal", new[] { "L:tuto_sell_item_1", "L:tuto_sell_item_2" }, new[] { "garreth", "sellButton" }) },
			{ "TutorialUnlockShortSword", ("tuto_unlock_shortsword_goal", new[] { "L:tuto_unlock_shortsword_1" }, new[] { "unlock:shortsword" }) },
			{ "TutorialCraftShortSword", ("tuto_craft_shortsword_goal", new[] { "L:tuto_craft_shortsword_1" },
				new[] { "CraftingSlotControl0", "InventoryItemCardControl_Craft_shortsword/selectionButton" }) },
			{ "TutorialCollectShortSword", ("tuto_collect_shortsword_goal", new[] { "L:tuto_collect_shortsword_1" }, new[] { "CraftingSlotControl0", "CraftingSlotControl0" }) },
			{ "TutorialCollectResource", ("tuto_collect_resource_goal", new[] { "L:tuto_collect_resource_1" }, new string[0]) },
			{ "TutorialUnlockWorkerSlot", ("tuto_unlock_worker_slot_goal", new[] { "L:tuto_unlock_worker_slot_1", "L:tuto_unlock_worker_slot_2?giveGems=1" },
				new[] { "workers", "carpenterCardControl/selectionButton", "hireButton", "BuyWithGemsButton" }) },
			{ "TutorialHireWorker", ("tuto_hire_worker_goal", new[] { "C:tuto_hire_worker_1" }, new[] { "workers", "carpenterCardControl/selectionButton", "hireButton" }) },
			{ "TutorialBuyWorkstation", ("tuto_buy_workstation_goal", new[] { "C:tuto_buy_workstation_1" }, new[] { "modules", "woodworking01Card/selectionButton", "buyButton" }) },
			{ "TutorialBuyWoodBin", ("tuto_buy_wood_bin_goal", new[] { "C:tuto_buy_wood_bin_1" }, new[] { "modules", "wood01Card/selectionButton", "buyButton" }) },
			{ "TutorialCraftWalkingstick", ("tuto_craft_walkingstick_goal", new[] { "C:tuto_craft_walkingstick_1" },
				new[] { "CraftingSlotControl0", "InventoryItemCardControl_Craft_walkingstick/selectionButton" }) },
			{ "TutorialPlayerLevel2", ("tuto_player_level_2_goal", new[] { "L:tuto_player_level_2_1" }, new[] { "level:2" }) },
			{ "TutorialShopExpansion", ("tuto_shop_expansion_goal", new[] { "L:tuto_shop_expansion_1" }, new[] { "modules", "upgradeShopButton" }) },
			{ "TutorialBuyWardrobe", ("tuto_buy_wardrobe_goal", new[] { "L:tuto_buy_wardrobe_1" }, new[] { "modules", "wardrobe01Card/selectionButton", "buyButton" }) },
			{ "TutorialNamePlayer", ("", new[] { "L:tuto_name_player_1" }, new string[0]) },
			{ "TutorialRepairTownhall", ("tuto_repair_townhall_goal", new[] { "L:tuto_repair_townhall_1", "L:tuto_repair_townhall_2" }, new[] { "TutInvestButton", "TutInvestButton" }) },
			{ "TutorialUnlockCrowstick", ("tuto_unlock_crowstick_goal", new[] { "L:tuto_unlock_crowstick_1" }, new[] { "unlock:crowstick" }) },
			{ "TutorialFinishRepair", ("tuto_finish_repair_goal", new[] { "L:tuto_finish_repair_1" }, new string[0]) },
			// Those that wait for their moment.
			{ "TutorialGoInCity", ("tuto_go_in_city_goal", new[] { "L:tuto_go_in_city_1" }, new[] { "CityButton", "CityButton" }) },
			{ "TutorialCityInvest", ("tuto_city_invest_goal", new[] { "L:tuto_city_invest_1" }, new[] { "ironmine", "investButton" }) },
			{ "TutorialUpgradeBin", ("tuto_upgrade_bin_goal", new[] { "C:tuto_upgrade_bin_1" }, new[] { "wood01", "UpgradeWoodBinButton" }) },
			{ "TutorialGoInInn", ("tuto_go_in_inn_goal", new[] { "L:tuto_go_in_inn_1", "L:tuto_go_in_inn_2" }, new[] { "TavernButton", "TavernButton" }) },
			{ "TutorialStartQuest", ("tuto_start_quest_goal", new[] { "B:tuto_start_quest_1", "B:tuto_start_quest_2" },
				new[] { "QuestSlotControl0", "theorCard", "startQuestButton", "Reward" }) },
			{ "TutorialSpeedupQuest", ("tuto_speedup_quest_goal", new[] { "B:tuto_speedup_quest_1" }, new[] { "QuestSlotControl0", "QuestSlotControl0" }) },
			{ "TutorialFinishQuest", ("tuto_finish_quest_goal", new[] { "B:tuto_finish_quest_1" }, new[] { "QuestSlotControl0", "QuestSlotControl0" }) },
			{ "TutorialOpenChest", ("tuto_open_chest_goal", new[] { "B:tuto_open_chest_1" }, new[] { "chests", "openButton" }) },
			{ "TutorialEquipHero", ("tuto_equip_hero_goal", new[] { "B:tuto_equip_hero_1" }, new[] { "heroes", "theorCard", "Equipironcap" }) },
			{ "TutorialStoryQuest", ("tuto_story_quest_goal", new[] { "B:tuto_story_quest_1", "B:tuto_story_quest_2", "B:tuto_story_quest_3" },
				new[] { "QuestSlotControl0", "startQuestButton" }) },
			{ "TutorialBossQuest", ("tuto_boss_quest_goal", new[] { "B:tuto_boss_quest_1" }, new[] { "bossButton", "bossButton" }) },
			{ "TutorialNameCity", ("", new[] { "L:tuto_name_city_1" }, new string[0]) },
			{ "TutorialJoinCity", ("tuto_join_city_goal", new[] { "L:tuto_join_city_1" }, new[] { "cityFinder", "joinButton" }) },
			{ "TutorialGoInTrade", ("tuto_go_in_trade_goal", new[] { "L:tuto_go_in_trade_1" }, new[] { "tradeHouse", "tradeHouse" }) },
			{ "TutorialRefuseCustomer", (null, new[] { "L:tuto_refuse_customer_1" }, new string[0]) },
			{ "TutorialDialog", (null, new[] { "L:tuto_dialog_1" }, new string[0]) },
		};

		/// <summary>
		/// Fills one tutorial from its table entry; each call appends to intro and goals, so a
		/// second call on the same tutorial adds every line again.
		/// </summary>
		public static void Fill(Tutorial tutorial)
		{
			// The lookup uses the exact, case-sensitive object name; a tutorial with no entry is
			// left as it is.
			if (!Scripts.TryGetValue(tutorial.gameObject.name, out var script)) return;
			tutorial.description = script.goal;
			// Only a null objective key sets this; an empty key, as the naming tutorials have,
			// leaves it false.
			tutorial.autoFinishIfNoGoal = script.goal == null;   // a word of advice, over once read
			if (tutorial.gameObject.name == "TutorialCollectKnife") tutorial.timeToStart = 60f;   // it waits out the knife's minute of crafting
			// Dialogue events are added in the table's order, one per line.
			foreach (var line in script.intro)
			{
				// Every dialogue line needs a colon: without one IndexOf gives -1 and Substring
				// throws. For "L:tuto_unlock_slot_2?giveGems=1" the speaker is "L".
				var who = line.Substring(0, line.IndexOf(':'));
				// Splitting the rest on '?' gives the text key and, if present, its parameters:
				// here "tuto_unlock_slot_2" and "giveGems=1"; any text after a second '?' is not
				// kept.
				var text = line.Substring(who.Length + 1).Split('?');
				// A line without '?' gets an empty parameter string rather than null.
				tutorial.intro.Add(new TutorialEvent { tutorialType = Who(who), eventName = text[0], additionalParams = text.Length > 1 ? text[1] : string.Empty });
			}
			foreach (var goal in script.goals)
			{
				// Only the "level:" and "worker:" prefixes pick their own kinds; "unlock:" goals
				// and plain object names alike become UnlockItemGoal.
				var kind = goal.StartsWith("level:") ? eTutorialEventType.LevelUpPlayerGoal : goal.StartsWith("worker:") ? eTutorialEventType.LevelUpWorkerGoal : eTutorialEventType.UnlockItemGoal;
				// The name starts after the first colon: "level:2" gives "2" and
				// "worker:uid=level" gives "uid=level". A name with no colon, such as "sellButton"
				// or "theorCard", stays whole because IndexOf returns -1 and the start becomes 0.
				tutorial.goals.Add(new TutorialGoal { eTutorialEventType = kind, eventName = goal.Substring(goal.IndexOf(':') + 1) });
			}
		}

		/// <summary>
		/// Maps the speaker letter before the colon to a bubble kind; matching is case-sensitive,
		/// so "L" and "l" give different bubbles.
		/// </summary>
		static eTutorialInfoType Who(string who)
		{
			switch (who)
			{
				case "L": return eTutorialInfoType.InfoLeft;
				case "l": return eTutorialInfoType.InfoLeftLowBubble;
				case "R": return eTutorialInfoType.InfoRight;
				case "B": return eTutorialInfoType.InfoRightBarman;
				case "C": return eTutorialInfoType.InfoRightCarpenter;
				// Any other letter, "H" or one the table does not name, shows as a highlight.
				default: return eTutorialInfoType.Highlight;
			}
		}
	}
}
