// Stand-in game server, heroes and quests area: start a quest or an adventure, its end, its result and loot; equip, heal and repair heroes.
using System;
using System.Collections.Generic;
using System.Linq;
using static GameServer.Events;

namespace GameServer
{
	public partial class Session
	{
		/// <summary>
		/// StartQuest {quest, adventurers:[{uid}], hero} for a hero's story quest, or {quest,
		/// adventurers, adventure, boss} for an adventure: the party leaves from the free quest slot
		/// for the quest's duration (minimumQuestTimeSeconds at least). Every hero must be unlocked,
		/// at home, rested and without broken gear. A story quest is the leader's next one
		/// (Customer.availableQuestData) with the companions its data names, each wearing the item
		/// it asks for; an adventure takes an unlocked adventure and at most the leader's companions
		/// (Customer.maximumQuestCompanions); its boss once its clears reach the floor's threshold,
		/// one boss fight at a time. Answer: QuestUpdateEvent, HeroUpdateEvent per hero,
		/// AdventureStatusUpdateEvent for a first adventure there. Refused: an empty reply.
		/// </summary>
		[Command]
		void StartQuest(Command c)
		{
			Player p = Player;
			long now = Clock.Now;
			Quest slot = p.Quests.FirstOrDefault(q => q.Index == c.Long("quest"));
			var uids = c.List("adventurers").Select(a => Json.Str((a as Dictionary<string, object>)?.GetValueOrDefault("uid"))).ToList();
			var party = uids.Select(u => p.FindHero(u)).ToList();
			var unlocked = Modifier.Compute(p)["heroes"] as List<object>;
			bool story = c.Has("hero");
			var storyData = story ? NextStoryQuest(p, p.FindHero(c.Str("hero"))) : null;
			var adventure = story ? null : Data.Record("adventures", c.Str("adventure"));
			bool boss = !story && c.Bool("boss");
			AdventureStatus status = adventure == null ? null : p.Adventures.FirstOrDefault(a => a.Uid == adventure.S("uid"));

			string refusal = slot == null || slot.Locked || slot.Uid != null || slot.State != null ? "no free quest slot"
				: party.Count == 0 ? "no hero"
				: party.Any(h => h == null) || uids.Distinct().Count() != uids.Count ? "unknown or repeated hero"
				: party.Any(h => !unlocked.Contains(h.Uid)) ? "hero locked"
				: party.Any(h => h.QuestAt < 0) ? "hero away on a quest"
				: party.Any(h => h.NextQuestAt > now) ? "hero resting or healing"
				: party.Any(h => Hero.EquipSlots.Any(k => h.Slot(k).U != null && h.Slot(k).B)) ? "hero with broken gear"
				: story ? StoryRefusal(storyData, party)
				: adventure == null || !(Modifier.Compute(p)["adventures"] as List<object>).Contains(adventure.S("uid")) ? "adventure locked"
				: party.Count - 1 > MaxCompanions(party[0]) ? "too many companions"
				: boss && (status == null || !CanBattleBoss(status)) ? "boss not found yet"
				: boss && p.Quests.Any(q => q.Uid == adventure.S("uid") && q.Boss) ? "already fighting this boss" : null;
			if (refusal != null) { Server.Log("StartQuest {0}: {1}", c.Str("hero") ?? c.Str("adventure"), refusal); return; }

			long seconds = Math.Max(Data.ConstLong("minimumQuestTimeSeconds"), story ? storyData.L("duration") : adventure.L("duration"));
			slot.Uid = story ? storyData.S("uid") : adventure.S("uid");
			slot.Type = story ? "story" : "adventure";
			slot.Boss = boss;
			slot.State = null;
			slot.Begin = now;
			slot.End = slot.CompleteAt = now + seconds * 1000;
			slot.Party = uids;
			slot.Status.Clear();
			Emit("QuestUpdateEvent", slot.ToClient(now));
			foreach (Hero h in party)
			{
				h.QuestAt = -1;
				Emit("HeroUpdateEvent", D("uid", h.Uid, "questAt", h.QuestAt));
			}
			if (adventure != null && status == null)
			{
				p.Adventures.Add(status = new AdventureStatus { Uid = adventure.S("uid") });
				Emit("AdventureStatusUpdateEvent", status.ToClient());
			}
			Server.Log("StartQuest {0} in slot {1}: {2} for {3}s", slot.Uid, slot.Index, string.Join(",", uids), seconds);
		}

		/// <summary>Each second: a quest whose time is up is done, pushed as UpdateQuestsEvent {index: true}.</summary>
		[Tick]
		void QuestsEnd(long now)
		{
			foreach (Quest q in Player.Quests.Where(q => q.Uid != null && q.State == null && q.CompleteAt <= now))
			{
				q.State = "done";
				Push(Ev("UpdateQuestsEvent", D(q.Index.ToString(), true)));
			}
		}

		/// <summary>
		/// FinishQuest {quest, gemsPrediction}: ends a running quest at once for the gems of its time
		/// left over questCurves, rounded up (Quest.instantGemCost). Answer: QuestUpdateEvent (done),
		/// GemsChangeEvent.
		/// </summary>
		[Command]
		void FinishQuest(Command c)
		{
			Player p = Player;
			long now = Clock.Now;
			Quest q = p.Quests.FirstOrDefault(x => x.Index == c.Long("quest"));
			long gems = q == null ? 0 : Math.Max(0, (long)Math.Ceiling(Curve("questCurves", Clock.SecondsIn(q.CompleteAt, now))));
			string refusal = q == null || q.Uid == null || q.State != null ? "no running quest" : p.Gems < gems ? "not enough gems" : null;
			if (refusal != null) { Server.Log("FinishQuest {0}: {1}", c.Long("quest"), refusal); Emit(Gems(p)); return; }

			p.Gems -= gems;
			q.State = "done";
			q.CompleteAt = now;
			Emit(Ev("QuestUpdateEvent", q.ToClient(now)), Gems(p));
		}

		/// <summary>
		/// CompleteQuest {quest}: the party of a done quest comes back and the outcome is drawn with
		/// the rules the client shows (QuestDetailControl, QuesterControl, Customer.cs): each hero
		/// lives with chance (power × (1 + party_survival × (n-1)) / recommended power)² ×
		/// questEvenSurvivalRate, the leader's revive powers bring back that many fallen; each piece
		/// of gear breaks with Customer.GetItemBreakChance (+ break_chance powers) when that is at
		/// least zeroBreakChanceThreshold (below it the client shows 0%); the living gain the quest's
		/// xp (Quest.GetQuestXp / GetAdventureXp) × their xp_mult, the fallen × xp_death_mult; a
		/// story success moves the leader's story on and holds its reward; in an adventure each
		/// living hero finds the reward item (the floor's range, + loot_bonus) with its place's
		/// companionNLootProb. Heroes then rest as long as the quest lasted × cooldown, the fallen
		/// are injured twice as long × injury_cooldown. Exploring won adds a clear, a boss won a boss
		/// and the adventure's chest. The loot waits for AcknowledgeQuest. Answer: CompleteQuestEvent
		/// {chest}, QuestUpdateEvent (ack, status), HeroUpdateEvent per hero, AdventureStatusUpdateEvent,
		/// InventoryChangeEvent (chest).
		/// </summary>
		[Command]
		void CompleteQuest(Command c)
		{
			Player p = Player;
			long now = Clock.Now;
			Quest q = p.Quests.FirstOrDefault(x => x.Index == c.Long("quest"));
			if (q == null || q.State != "done") { Server.Log("CompleteQuest {0}: not done", c.Long("quest")); return; }

			var party = q.Party.Select(u => p.FindHero(u)).ToList();
			bool story = q.Type == "story";
			var data = Data.Record(story ? "quests" : "adventures", q.Uid);
			AdventureStatus status = story ? null : p.Adventures.FirstOrDefault(a => a.Uid == q.Uid);
			var powers = PartyPowers(party, out var global);
			double recommended = story ? RecommendedPower(data.L("level") + data.L("difficulty"), 1)
				: RecommendedPower(Data.Record("items", data.S("reward")).L("level") + data.L("difficulty"), status == null ? 1 : FloorMultiplier(status, q.Boss));
			long xp = story ? QuestXp(data) : AdventureXp(data, status, q.Boss);

			var alive = new bool[party.Count];
			for (int i = 0; i < party.Count; i++)
			{
				double rate = Math.Pow(HeroPower(party[i], powers[i]) * (1 + powers[i]["party_survival"] * (party.Count - 1)) / recommended, 2) * Data.ConstDouble("questEvenSurvivalRate");
				alive[i] = Server.Random.NextDouble() < rate;
				Server.Log("quest {0}: {1} survives with {2:0.###}: {3}", q.Uid, party[i].Uid, rate, alive[i] ? "alive" : "fallen");
			}
			long revive = (long)OwnPowers(party[0], true)["revive"];
			for (int i = 0; revive > 0 && i < party.Count; i++)
				if (!alive[i]) { alive[i] = true; revive--; Server.Log("quest {0}: {1} revived", q.Uid, party[i].Uid); }
			bool won = story ? alive.All(a => a) : alive.Any(a => a);

			q.Status.Clear();
			long seconds = (q.End - q.Begin) / 1000;
			for (int i = 0; i < party.Count; i++)
			{
				Hero h = party[i];
				var s = new Dictionary<string, object> { { "liv", alive[i] } };
				foreach (string key in Hero.EquipSlots)
				{
					Equip e = h.Slot(key);
					var item = Data.Record("items", e.U);
					double chance = item == null || e.B ? 0 : BreakChance(h, item, e.Q) + powers[i]["break_chance"] + global["break_chance"];
					double draw = Server.Random.NextDouble();
					bool broke = chance >= Data.ConstDouble("zeroBreakChanceThreshold") && draw < chance;
					if (item != null) Server.Log("quest {0}: {1}'s {2} breaks with {3:0.###}: {4}", q.Uid, h.Uid, e.U, chance, broke ? "broke" : "held");
					e.B |= broke;
					s[key] = broke;
				}
				double mult = alive[i] ? powers[i]["xp_mult"] + global["xp_mult"] - 1 : powers[i]["xp_death_mult"] + global["xp_death_mult"];
				long gained = HeroGainXp(p, h, (long)Math.Round(xp * mult, MidpointRounding.AwayFromZero));
				s["x"] = gained;
				var loot = new List<object>();
				if (story && won && i == 0) loot.Add(StoryLoot(data, global["gold_mult"]));
				if (!story && alive[i] && Server.Random.NextDouble() < Data.ConstDouble("companion" + Math.Min(i, 5) + "LootProb"))
				{
					var range = (data.S("q" + Math.Min(5, status?.Boss ?? 0)) ?? "1-1").Split('-');
					long amount = Server.Random.NextInt64(long.Parse(range[0]), long.Parse(range[1]) + 1) + (long)powers[i]["loot_bonus"];
					loot.Add(D("t", "item", "u", data.S("reward"), "q", 0L, "a", amount));
					Server.Log("quest {0}: {1} finds {2} {3}", q.Uid, h.Uid, amount, data.S("reward"));
				}
				s["l"] = loot;
				q.Status.Add(s);

				if (story && won && i == 0) h.Story++;
				h.QuestAt = 0;
				h.Injured = !alive[i];
				double rest = alive[i] ? seconds * powers[i]["cooldown"] : 2 * seconds * powers[i]["injury_cooldown"];
				h.NextQuestAt = now + (long)(Math.Max(0, rest) * 1000);
			}

			string chest = null;
			if (status != null && won)
			{
				if (q.Boss) { status.Boss++; status.Clears = 0; chest = data.S("chest"); }
				else status.Clears++;
			}
			q.State = "ack";
			Emit("CompleteQuestEvent", D("chest", chest));
			Emit("QuestUpdateEvent", q.ToClient(now));
			foreach (Hero h in party) Emit("HeroUpdateEvent", h.ToClient(now));
			if (status != null) Emit("AdventureStatusUpdateEvent", status.ToClient());
			if (chest != null && Data.Record("items", chest) != null)
			{
				Item item = p.GetItem(chest);
				item.Q[0]++;
				Emit("InventoryChangeEvent", item.ToClient());
			}
			Server.Log("CompleteQuest {0}: {1}, {2} xp", q.Uid, won ? "won" : "lost", xp);
		}

		/// <summary>
		/// AcknowledgeQuest {quest, lootAll, loot:[hero uids]}: takes the result of a collected quest
		/// and frees its slot. A story's reward comes with its success; an adventure gives the loot of
		/// the living heroes picked, at most Quest.LootableCount of them, or of them all with lootAll
		/// for lootGems a living hero beyond that count (Quest.lootAllGemCost). A won quest gives the
		/// player questRewardXpMultiplier × (its xp)^questRewardXpPower. Answer: InventoryChangeEvent,
		/// GoldChangeEvent or GemsChangeEvent for the loot, XpChangeEvent, QuestUpdateEvent (empty).
		/// </summary>
		[Command]
		void AcknowledgeQuest(Command c)
		{
			Player p = Player;
			Quest q = p.Quests.FirstOrDefault(x => x.Index == c.Long("quest"));
			if (q == null || q.State != "ack") { Server.Log("AcknowledgeQuest {0}: nothing to acknowledge", c.Long("quest")); return; }

			bool story = q.Type == "story";
			var data = Data.Record(story ? "quests" : "adventures", q.Uid);
			var alive = q.Status.Select(s => Json.Bool(s["liv"])).ToList();
			long lootable = story ? 0 : Math.Min(alive.Count(a => a), Data.ConstLong("companions" + q.Status.Count + "Loots"));
			long lootAllGems = story ? 0 : Math.Max(0, alive.Count(a => a) - lootable) * data.L("lootGems");
			bool lootAll = c.Bool("lootAll");
			var picked = c.List("loot").Select(Json.Str).Distinct().ToList();
			string refusal = lootAll && p.Gems < lootAllGems ? "not enough gems to loot all"
				: !lootAll && picked.Count > lootable ? "more loot picked than allowed" : null;
			if (refusal != null) { Server.Log("AcknowledgeQuest {0}: {1}", q.Index, refusal); Emit(Gems(p)); return; }

			if (lootAll && lootAllGems > 0) { p.Gems -= lootAllGems; Emit(Gems(p)); }
			for (int i = 0; i < q.Status.Count; i++)
				if (story || alive[i] && (lootAll || picked.Contains(q.Party[i])))
					foreach (var loot in (q.Status[i]["l"] as List<object>).Cast<Dictionary<string, object>>())
						GiveLoot(loot);
			bool won = story ? alive.All(a => a) : alive.Any(a => a);
			if (won)
			{
				long xp = story ? QuestXp(data) : AdventureXp(data, null, q.Boss);
				Emit(Fame.GainXp(p, (long)Math.Round(Data.ConstDouble("questRewardXpMultiplier") * Math.Pow(xp, Data.ConstDouble("questRewardXpPower")), MidpointRounding.AwayFromZero)).ToArray());
			}
			q.Uid = q.Type = q.State = null;
			q.Boss = false;
			q.Begin = q.End = q.CompleteAt = 0;
			q.Party = new List<string>();
			q.Status.Clear();
			Emit("QuestUpdateEvent", q.ToClient(Clock.Now));
		}

		/// <summary>
		/// EquipHero {hero, item, quality}: puts one held item of that quality in the slot of its type
		/// (InventoryItem.ITEM_TYPES) of a hero at home who can use it (a proficiency for the type);
		/// what the slot held goes back to the inventory, unless broken. Answer: HeroUpdateEvent,
		/// InventoryChangeEvent.
		/// </summary>
		[Command]
		void EquipHero(Command c)
		{
			Player p = Player;
			Hero h = p.FindHero(c.Str("hero"));
			var data = Data.Record("items", c.Str("item"));
			Item item = p.FindItem(c.Str("item"));
			long quality = c.Long("quality");
			string key = data == null ? null : SlotOfType(data.S("type"));
			string refusal = h == null ? "unknown hero" : h.QuestAt < 0 ? "hero away on a quest"
				: key == null ? "not an equipment" : string.IsNullOrEmpty(Data.Record("customers", h.Uid).S(data.S("type"))) ? "hero can't use it"
				: quality < 0 || quality > 5 || item == null || item.Q[quality] <= 0 ? "item not held" : null;
			if (refusal != null)
			{
				Server.Log("EquipHero {0} {1}: {2}", c.Str("hero"), c.Str("item"), refusal);
				if (h != null) Emit("HeroUpdateEvent", h.ToClient(Clock.Now));
				if (item != null) Emit("InventoryChangeEvent", item.ToClient());
				return;
			}

			Equip e = h.Slot(key);
			if (e.U != null && !e.B) ReturnToInventory(e);
			item.Q[quality]--;
			e.U = item.Uid;
			e.Q = quality;
			e.B = false;
			Emit(Ev("HeroUpdateEvent", D("uid", h.Uid, key, e.ToClient())), Ev("InventoryChangeEvent", item.ToClient()));
		}

		/// <summary>
		/// UnequipHero {hero, equip}: empties a slot of a hero at home; the item goes back to the
		/// inventory, a broken one is thrown away. Answer: HeroUpdateEvent {slot: {}}, InventoryChangeEvent.
		/// </summary>
		[Command]
		void UnequipHero(Command c)
		{
			Player p = Player;
			Hero h = p.FindHero(c.Str("hero"));
			string key = c.Str("equip");
			string refusal = h == null ? "unknown hero" : !Hero.EquipSlots.Contains(key) ? "no such slot"
				: h.QuestAt < 0 ? "hero away on a quest" : h.Slot(key).U == null ? "slot empty" : null;
			if (refusal != null)
			{
				Server.Log("UnequipHero {0} {1}: {2}", c.Str("hero"), key, refusal);
				if (h != null) Emit("HeroUpdateEvent", h.ToClient(Clock.Now));
				return;
			}

			Equip e = h.Slot(key);
			if (!e.B) ReturnToInventory(e);
			else Server.Log("UnequipHero {0}: broken {1} thrown away", h.Uid, e.U);
			h.Equipment[key] = new Equip();
			Emit("HeroUpdateEvent", D("uid", h.Uid, key, new Dictionary<string, object>()));
		}

		/// <summary>
		/// RepairItem {hero, equip, gemsPrediction}: mends a broken piece of gear for its repair cost
		/// in gems (InventoryItem.CalculateRepairCost). Answer: HeroUpdateEvent, GemsChangeEvent.
		/// </summary>
		[Command]
		void RepairItem(Command c)
		{
			Player p = Player;
			Hero h = p.FindHero(c.Str("hero"));
			string key = c.Str("equip");
			Equip e = h != null && Hero.EquipSlots.Contains(key) ? h.Slot(key) : null;
			long gems = e?.U == null ? 0 : RepairCost(e.U, e.Q);
			string refusal = e == null || e.U == null || !e.B ? "nothing broken there" : p.Gems < gems ? "not enough gems" : null;
			if (refusal != null)
			{
				Server.Log("RepairItem {0} {1}: {2}", c.Str("hero"), key, refusal);
				if (h != null) Emit("HeroUpdateEvent", h.ToClient(Clock.Now));
				Emit(Gems(p));
				return;
			}

			p.Gems -= gems;
			e.B = false;
			Emit(Ev("HeroUpdateEvent", D("uid", h.Uid, key, e.ToClient())), Gems(p));
		}

		/// <summary>
		/// ResetHeroCooldown {customer, gemsPrediction}: ends a hero's rest or healing for the gems of
		/// its time left over healCurves, rounded up, 1 at least (Customer.healGemCost). Answer:
		/// HeroUpdateEvent, GemsChangeEvent.
		/// </summary>
		[Command]
		void ResetHeroCooldown(Command c)
		{
			Player p = Player;
			long now = Clock.Now;
			Hero h = p.FindHero(c.Str("customer"));
			long gems = h == null ? 0 : HealCost(h, now);
			string refusal = h == null ? "unknown hero" : h.QuestAt < 0 ? "hero away on a quest" : gems == 0 ? "hero ready"
				: p.Gems < gems ? "not enough gems" : null;
			if (refusal != null)
			{
				Server.Log("ResetHeroCooldown {0}: {1}", c.Str("customer"), refusal);
				if (h != null) Emit("HeroUpdateEvent", h.ToClient(now));
				Emit(Gems(p));
				return;
			}

			p.Gems -= gems;
			Emit(Heal(h, now), Gems(p));
		}

		/// <summary>
		/// ResetAllHeroesCooldown {quest, gemsPrediction}: heals the party of a collected quest for
		/// the sum of their heal costs, each less questHealAllDiscount rounded up
		/// (Customer.healDiscountedGemCost). Answer: HeroUpdateEvent per hero, GemsChangeEvent.
		/// </summary>
		[Command]
		void ResetAllHeroesCooldown(Command c)
		{
			Player p = Player;
			long now = Clock.Now;
			Quest q = p.Quests.FirstOrDefault(x => x.Index == c.Long("quest"));
			var party = q == null ? new List<Hero>() : q.Party.Select(u => p.FindHero(u)).Where(h => h != null && h.QuestAt >= 0).ToList();
			long gems = party.Sum(h => { long cost = HealCost(h, now); return cost - (long)Math.Ceiling(cost * Data.ConstDouble("questHealAllDiscount")); });
			string refusal = party.Count == 0 ? "no party back from that quest" : gems == 0 ? "party ready" : p.Gems < gems ? "not enough gems" : null;
			if (refusal != null) { Server.Log("ResetAllHeroesCooldown {0}: {1}", c.Long("quest"), refusal); Emit(Gems(p)); return; }

			p.Gems -= gems;
			foreach (Hero h in party) Emit(Heal(h, now));
			Emit(Gems(p));
		}

		// ---- the rules the client shows ----

		/// <summary>The hero's next story quest (uid + story number, two digits) if its level allows it (Customer.availableQuestData).</summary>
		Dictionary<string, object> NextStoryQuest(Player p, Hero h)
		{
			if (h == null) return null;
			var data = Data.Record("quests", h.Uid + (h.Story + 1).ToString("00"));
			return data != null && data.L("level") <= h.Level ? data : null;
		}

		/// <summary>A story party: the leader and the companions its quest names, each with the item asked of it (Customer.HasRequiredItem).</summary>
		string StoryRefusal(Dictionary<string, object> quest, List<Hero> party)
		{
			if (quest == null) return "no story quest for that hero";
			var named = new List<string> { quest.S("hero") };
			for (int i = 1; i <= 5; i++) if (!string.IsNullOrEmpty(quest.S("companion" + i))) named.Add(quest.S("companion" + i));
			if (!named.SequenceEqual(party.Select(h => h.Uid))) return "not the quest's party";
			for (int i = 0; i < party.Count; i++)
				if (!HasRequiredItem(party[i], quest.S("equipment" + i), quest.L("q" + i))) return party[i].Uid + " lacks the item asked";
			return null;
		}

		bool HasRequiredItem(Hero h, string equipment, long quality)
		{
			if (equipment == "*") return true;
			if (string.IsNullOrEmpty(equipment)) return false;
			bool isItem = Data.Record("items", equipment) != null;
			return Hero.EquipSlots.Select(h.Slot).Any(e => e.U != null && e.Q >= quality && (isItem ? e.U == equipment : Data.Record("items", e.U).S("type") == equipment));
		}

		/// <summary>Customer.maximumQuestCompanions: by the companionNLevel reached, + the leader's companions powers, 5 at most.</summary>
		long MaxCompanions(Hero leader)
		{
			long n = 0;
			for (int i = 1; i <= 5; i++) if (leader.Level >= Data.ConstLong("companion" + i + "Level")) n = i;
			return Math.Min(5, n + (long)OwnPowers(leader, true)["companions"]);
		}

		/// <summary>AdventureStatus: the floor (1..5), its clear threshold exN, and the boss fight once reached.</summary>
		static long Floor(AdventureStatus s) { return Math.Max(1, Math.Min(5, s.Boss + 1)); }
		bool CanBattleBoss(AdventureStatus s)
		{
			return s.Boss < Math.Min(5, Data.ConstLong("maximumAdventureFloors")) && s.Clears >= Data.Record("adventures", s.Uid).L("ex" + Floor(s));
		}
		double FloorMultiplier(AdventureStatus s, bool boss) { return Data.ConstDouble((boss ? "boss" : "explore") + Floor(s) + "Mult"); }

		/// <summary>QuestDetailControl: the recommended power of a score (level + difficulty): score^questDifficultyPower × 100 × multiplier, rounded nicely.</summary>
		double RecommendedPower(long score, double multiplier)
		{
			return RoundToNiceNumber(Math.Pow(score, Data.ConstDouble("questDifficultyPower")) * 100 * multiplier);
		}

		/// <summary>Quest.GetQuestXp.</summary>
		long QuestXp(Dictionary<string, object> quest)
		{
			long level = quest.L("level");
			return RoundToNiceNumber(Math.Max(1.0, Data.At("heroLevels", level - 1).D("xp") * Math.Pow(Data.ConstDouble("questXpFactor"), Math.Max(1.0, level / 2.0))));
		}

		/// <summary>Quest.GetAdventureXp: from the reward item's level, the adventure's difficulty and the floor's multiplier.</summary>
		long AdventureXp(Dictionary<string, object> adventure, AdventureStatus status, bool boss)
		{
			long level = Data.Record("items", adventure.S("reward")).L("level");
			double xp = Math.Max(1.0, Data.At("heroLevels", level - 1).D("xp") * Math.Pow(Data.ConstDouble("adventureXpFactor"), Math.Max(1.0, level / 2.0)));
			xp *= 1 + (level + adventure.L("difficulty")) * Data.ConstDouble("difficultyXpMultiplierPerLevel");
			xp *= status != null ? FloorMultiplier(status, boss) : 1;
			return RoundToNiceNumber(xp);
		}

		/// <summary>Adds xp to a hero up to its max level (the modifier's &lt;uid&gt;_max_level), a level each heroLevels[level] xp; gives what it took.</summary>
		long HeroGainXp(Player p, Hero h, long xp)
		{
			long max = Json.Long(Modifier.Compute(p).GetValueOrDefault(h.Uid + "_max_level"));
			if (h.Level >= max) return 0;
			h.Xp += xp;
			for (var next = Data.At("heroLevels", h.Level); h.Level < max && next != null && h.Xp >= next.L("xp"); next = Data.At("heroLevels", h.Level))
			{
				h.Xp -= next.L("xp");
				h.Level++;
			}
			if (h.Level >= max) h.Xp = 0;
			return xp;
		}

		/// <summary>The powers a hero has from its data (lN / lNP) and its gear's item powers (mPwr, from their quality), with the level each needs (Customer.PowersInfo).</summary>
		List<(Dictionary<string, object> power, long level)> PowersInfo(Hero h)
		{
			var list = new List<(Dictionary<string, object>, long)>();
			var data = Data.Record("customers", h.Uid);
			for (int i = 1; data.S("l" + i + "P") != null; i++) list.Add((Data.Record("powers", data.S("l" + i + "P")), data.L("l" + i)));
			foreach (Equip e in Hero.EquipSlots.Select(h.Slot).Where(e => e.U != null))
				foreach (var kv in Player.FindItem(e.U)?.Powers ?? new Dictionary<string, object>())
					if (Json.Long(kv.Value) <= e.Q) list.Add((Data.Record("powers", kv.Key), 0));
			return list.Where(x => x.Item1 != null && x.Item2 <= h.Level).ToList();
		}

		/// <summary>Customer.Powers: the values the powers add to, from their defaults.</summary>
		Dictionary<string, double> NewPowers()
		{
			return new Dictionary<string, double>
			{
				{ "revive", 0 }, { "repair", 0 }, { "loot_count", 0 }, { "loot_bonus", 0 }, { "companions", 0 }, { "xp_mult", 1 }, { "gold_mult", 1 },
				{ "cooldown", 1 }, { "injury_cooldown", 1 }, { "equip_weight", 0 }, { "hero_weight", 0 },
				{ "party_survival", Data.ConstDouble("questSurvivalRateBonusPerCompanion") }, { "duration", 1 }, { "break_chance", 0 }, { "xp_death_mult", 0 },
			};
		}

		static void AddPower(Dictionary<string, double> powers, Dictionary<string, object> power)
		{
			var m = System.Text.RegularExpressions.Regex.Match(power.S("modifies") ?? "", "([_a-zA-Z]+)([\\+\\-0-9\\.]+)");
			if (m.Success && powers.ContainsKey(m.Groups[1].Value))
				powers[m.Groups[1].Value] += double.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
		}

		/// <summary>Customer.Powers(hero, isLeader): a hero's own powers; leader powers only as leader, others only those aimed at heroes.</summary>
		Dictionary<string, double> OwnPowers(Hero h, bool isLeader)
		{
			var powers = NewPowers();
			foreach (var (power, _) in PowersInfo(h))
				if ((power.S("condition") != "leader" || isLeader) && (power.S("target") == "hero" || isLeader)) AddPower(powers, power);
			return powers;
		}

		/// <summary>Quest.CompiledPowers: each hero's own, the party's global ones, and those aimed at a gender or class given to the matching heroes.</summary>
		List<Dictionary<string, double>> PartyPowers(List<Hero> party, out Dictionary<string, double> global)
		{
			var heroes = party.Select(h => OwnPowers(h, false)).ToList();
			global = NewPowers();
			for (int i = 0; i < party.Count; i++)
				foreach (var (power, _) in PowersInfo(party[i]))
				{
					string target = power.S("target");
					if (power.S("condition") == "leader" && i > 0 || target == "hero") continue;
					if (target == "global") { AddPower(global, power); continue; }
					for (int j = 0; j < party.Count; j++)
					{
						var data = Data.Record("customers", party[j].Uid);
						if ((target == "male" || target == "female") && data.S("gender") != target) continue;
						if ((target == "fighter" || target == "rogue" || target == "magic") && data.S("classtype") != target) continue;
						AddPower(heroes[j], power);
					}
				}
			return heroes;
		}

		/// <summary>Customer.GetItemAdequacy: 1 less itemAdequacyLevelDeltaValue a level apart, less (1 - proficiency multiplier) × itemAdequacyProficiencyValue.</summary>
		double Adequacy(Hero h, Dictionary<string, object> item)
		{
			string rank = Data.Record("customers", h.Uid).S(item.S("type")) ?? "";
			double mult = rank == "" ? 0 : Data.ConstDouble("weaponProficiencyMultiplier" + rank.ToUpperInvariant());
			return Math.Max(0, 1 - Data.ConstDouble("itemAdequacyLevelDeltaValue") * Math.Abs(h.Level - item.L("level")) - (1 - mult) * Data.ConstDouble("itemAdequacyProficiencyValue"));
		}

		/// <summary>Customer.GetItemBreakChance: max(minimumBreakChance, 1 - adequacy^itemAdequacyToBreakChancePower) × breakChanceQualityNMult.</summary>
		double BreakChance(Hero h, Dictionary<string, object> item, long quality)
		{
			double chance = Math.Max(Data.ConstDouble("minimumBreakChance"), 1 - Math.Pow(Adequacy(h, item), Data.ConstDouble("itemAdequacyToBreakChancePower")));
			return quality >= 1 && quality <= 5 ? chance * Data.ConstDouble("breakChanceQuality" + quality + "Mult") : chance;
		}

		/// <summary>Customer.GetHeroPowerInfo: its own and its level's power, its unbroken gear's by quality (+ the set bonus when all seven fit), weighted by its powers.</summary>
		double HeroPower(Hero h, Dictionary<string, double> powers)
		{
			var data = Data.Record("customers", h.Uid);
			double equip = 0;
			bool set = true;
			foreach (Equip e in Hero.EquipSlots.Select(h.Slot))
			{
				var item = Data.Record("items", e.U);
				if (item == null || e.B) { set = false; continue; }
				equip += Math.Round(item.L("power") * Data.ConstDouble("quality" + e.Q + "EquipMultiplier"), MidpointRounding.AwayFromZero);
				if (Adequacy(h, item) < Data.ConstDouble("equipmentAdequacyThreshold")) set = false;
			}
			double hero = data.L("power") + Data.At("heroLevels", h.Level - 1).D("power") * data.D("multiplier");
			double total = hero + hero * powers["hero_weight"] + equip + (set ? equip * Data.ConstDouble("equipmentSetBonus") : 0) + equip * powers["equip_weight"];
			return Math.Round(total, MidpointRounding.AwayFromZero);
		}

		/// <summary>A story reward ("type:uid,quantity[,quality]") as the loot of a hero status; gold × gold_mult.</summary>
		Dictionary<string, object> StoryLoot(Dictionary<string, object> quest, double goldMult)
		{
			string[] parts = (quest.S("reward") ?? "").Split(',');
			string[] typeAndUid = parts[0].Split(':');
			long amount = parts.Length > 1 ? long.Parse(parts[1]) : 1;
			if (typeAndUid[0] == "gold") amount = (long)Math.Round(amount * goldMult, MidpointRounding.AwayFromZero);
			return D("t", typeAndUid[0], "u", typeAndUid.Length > 1 ? typeAndUid[1] : null, "q", parts.Length > 2 ? long.Parse(parts[2]) : 0L, "a", amount);
		}

		void GiveLoot(Dictionary<string, object> loot)
		{
			Player p = Player;
			long amount = Json.Long(loot["a"]);
			switch (Json.Str(loot["t"]))
			{
				case "gold":
					p.Gold += amount;
					p.AchStats["gold"] = p.AchStats.GetValueOrDefault("gold") + amount;
					Emit(Gold(p));
					break;
				case "gems":
					p.Gems += amount;
					Emit(Gems(p));
					break;
				case "item":
					Item item = p.GetItem(Json.Str(loot["u"]));
					item.Q[Math.Clamp(Json.Long(loot["q"]), 0, 5)] += amount;
					Emit("InventoryChangeEvent", item.ToClient());
					break;
				case "recipe":
					Item recipe = p.GetItem(Json.Str(loot["u"]));
					recipe.CanCraft = true;
					recipe.UnlockDate = Clock.Now;
					Emit("InventoryChangeEvent", recipe.ToClient());
					break;
			}
		}

		/// <summary>The equipment slot (wp, bd, ht, gv, bt, us, jw) of an item type (InventoryItem.ITEM_TYPES), null for none.</summary>
		static string SlotOfType(string type)
		{
			switch (type)
			{
				case "ws": case "wd": case "wa": case "wm": case "wp": case "wt": case "wb": case "wg": return "wp";
				case "ah": case "am": case "al": return "bd";
				case "hh": case "hl": return "ht";
				case "gh": case "gl": return "gv";
				case "bh": case "bl": return "bt";
				case "uw": case "us": case "up": case "uh": return "us";
				case "s": case "xl": case "xp": case "xr": return "jw";
				default: return null;
			}
		}

		void ReturnToInventory(Equip e)
		{
			Item item = Player.GetItem(e.U);
			item.Q[Math.Clamp(e.Q, 0, 5)]++;
			Emit("InventoryChangeEvent", item.ToClient());
		}

		/// <summary>InventoryItem.CalculateRepairCost: the item's price over repairCurves × qualityNMultiplier / 10, floored, 1 at least.</summary>
		long RepairCost(string uid, long quality)
		{
			double value = Curve("repairCurves", Data.Record("items", uid).L("price")) * Data.ConstDouble("quality" + Math.Clamp(quality, 0, 5) + "Multiplier") * 0.1;
			return (long)Math.Max(1, Math.Floor(value));
		}

		/// <summary>Customer.healGemCost: the time left over healCurves, rounded up, 1 at least; 0 when ready.</summary>
		long HealCost(Hero h, long now)
		{
			long seconds = Clock.SecondsIn(h.NextQuestAt, now);
			return seconds > 0 ? Math.Max(1, (long)Math.Ceiling(Curve("healCurves", seconds))) : 0;
		}

		Dictionary<string, object> Heal(Hero h, long now)
		{
			h.NextQuestAt = 0;
			h.Injured = false;
			return Ev("HeroUpdateEvent", D("uid", h.Uid, "secondsToQuest", 0L, "inj", false));
		}
	}
}
