// Stand-in game server, crafting area: craft and collect items, upgrade a high-quality result, speed up or
// cancel, unlock craft and auto-craft slots (and those of the other areas), fusion, blueprints, and the inventory's favourite, disable and trash.
using System;
using System.Collections.Generic;
using System.Linq;
using static GameServer.Events;

namespace GameServer
{
	public partial class Session
	{
		/// <summary>One need of a craft, keyed as the client's InventoryItem.BuildRequirements keys it.</summary>
		class CraftNeed
		{
			public string Uid;
			public bool IsItem;
			public long Quantity, Quality;
		}

		/// <summary>
		/// CraftItem {object, slot, useAuto, useGems}: starts the item in a free craft slot. The recipe
		/// must be known, each discipline it needs must have points and capacity (the modifier), and
		/// the resources and parts must be there (InventoryItem.BuildRequirements and HaveRequirements;
		/// with useAuto the craftable parts that aren't "si" are made on the way, so their own needs
		/// count instead, and a slot without auto-craft takes autoCraftPriceOnce gems). The time is
		/// InventoryItem.craftingTime (craftingTimeAuto with useAuto). Answer: SlotCraftEvent, then
		/// ResourceChangeEvent and InventoryChangeEvent for what it took, GemsChangeEvent if it cost
		/// gems; refused, the slot, resources, parts and gems as they are (the client has predicted them).
		/// </summary>
		[Command]
		void CraftItem(Command c)
		{
			Player p = Player;
			long now = Clock.Now;
			Slot slot = CraftSlotOf(p, c.Get("slot"));
			Item item = p.FindItem(c.Str("object"));
			var data = item == null ? null : Data.Record("items", item.Uid);
			bool useAuto = c.Bool("useAuto");
			long gems = useAuto && slot != null && !slot.Auto ? Data.ConstLong("autoCraftPriceOnce") : 0;
			var modifier = Modifier.Compute(p);
			var needs = data == null ? null : CraftNeeds(p, item, 1, useAuto);
			string refusal = slot == null || !slot.IsFree ? "no free slot"
				: data == null || !item.CanCraft ? "recipe not known"
				: !CraftDisciplines(p, modifier, item, useAuto) ? "missing disciplines"
				: needs == null ? "a part can't be auto-crafted"
				: !CraftNeedsMet(p, needs) ? "missing resources or parts"
				: gems > 0 && (!c.Bool("useGems") || p.Gems < gems) ? "not enough gems" : null;
			if (refusal != null)
			{
				Server.Log("CraftItem {0} in slot {1} refused: {2}", c.Str("object"), c.Str("slot"), refusal);
				if (slot != null) Emit("SlotUpdateEvent", slot.ToClient(now));
				if (needs != null) EmitNeeds(p, needs.Values);
				Emit(Gems(p));
				return;
			}

			p.Gems -= gems;
			foreach (CraftNeed need in needs.Values)
			{
				if (!need.IsItem)
				{
					p.FindResource(need.Uid).Stored -= need.Quantity;
					slot.UsedResources[need.Uid] = slot.UsedResources.GetValueOrDefault(need.Uid) + need.Quantity;
					continue;
				}
				// From the needed quality up, the lowest first (ViewInventory.PredictCraftItemRequirement).
				Item part = p.FindItem(need.Uid);
				long left = need.Quantity;
				for (long q = need.Quality; q <= 5 && left > 0; q++)
				{
					long take = Math.Min(left, part.Q[q]);
					part.Q[q] -= take;
					left -= take;
					for (long i = 0; i < take; i++) slot.UsedItems.Add(new FusionPart { U = part.Uid, Q = q });
				}
				if (Data.Record("items", part.Uid).S("type") == "si") part.LastCraft = now;
			}
			long length = CraftMs(p, modifier, item, useAuto);
			slot.Type = "item";
			slot.Uid = item.Uid;
			slot.Quality = 0;
			slot.UsingAuto = useAuto;
			slot.Begin = now;
			slot.End = now + length;
			slot.CompleteAt = now + length;
			item.LastCraft = now;
			Emit("SlotCraftEvent", D("index", slot.Index, "type", slot.Type, "uid", slot.Uid, "begin", slot.Begin, "end", slot.End,
				"secondsCompletedIn", Clock.SecondsIn(slot.CompleteAt, now)));
			EmitNeeds(p, needs.Values);
			if (gems > 0) Emit(Gems(p));
		}

		/// <summary>
		/// StoreItem {slot}: takes the finished item into the inventory (refused while it isn't done
		/// or the inventory holds storage_capacity items). Its quality: the item's mQual, raised by the
		/// luck of each quality q, which gains quality{q}pBase + quality{q}pInc × the hired workers'
		/// mastery a craft and gives q once it reaches 1 (so each quality comes at exactly its rate).
		/// Crafted counts up, reaching l1..l5 levels the item up with that level's bonus (lNB: another
		/// recipe, price*, time*, resource-n, quality+n, power=uid,quality). The player gains the
		/// item's xp, and so does each hired worker with points in a discipline the item needs, up to
		/// its max level (workerLevels xp × xpScale a level, pointsPerLevel free points).
		/// Answer: StoreItemEvent (exactly one: the client settles its prediction on it), the slot
		/// emptied, XpChangeEvent, WorkerGainXpEvent / WorkerLevelUpEvent, CraftHighQualityEvent above
		/// mQual, ItemLevelUpEvent per level, UnlockNewRecipeEvent per new recipe, and the daily goal's
		/// progress (DailyGoals.cs).
		/// </summary>
		[Command]
		void StoreItem(Command c)
		{
			Player p = Player;
			long now = Clock.Now;
			Slot slot = CraftSlotOf(p, c.Get("slot"));
			var modifier = Modifier.Compute(p);
			string refusal = slot == null || slot.Type != "item" ? "nothing crafted"
				: slot.CompleteAt > now ? "not done"
				: InventoryCount(p) >= Json.Long(modifier["storage_capacity"]) ? "inventory full" : null;
			if (refusal != null)
			{
				Server.Log("StoreItem {0} refused: {1}", c.Str("slot"), refusal);
				Item held = slot == null ? null : p.FindItem(slot.Uid);
				if (held != null) Emit("StoreItemEvent", D("inventoryItem", held.ToClient()));
				if (slot != null) Emit("SlotUpdateEvent", slot.ToClient(now));
				return;
			}

			Item item = p.GetItem(slot.Uid);
			var data = Data.Record("items", item.Uid);
			long quality = Math.Min(5, item.MinQuality + RollQuality(p, modifier));
			bool high = quality > item.MinQuality;
			item.Q[quality]++;
			item.Crafted++;
			slot.Clear();
			slot.LastUid = item.Uid;
			slot.LastQuality = quality;
			Emit("StoreItemEvent", D("inventoryItem", item.ToClient()));
			Emit("SlotUpdateEvent", slot.ToClient(now));
			Emit(Fame.GainXp(p, data.L("xp")).ToArray());
			EmitWorkersXp(p, modifier, data);
			if (high) Emit("CraftHighQualityEvent", D("uid", item.Uid, "qual", quality, "slot", slot.Index));
			var recipes = new List<Item>();
			while (item.Level < 5 && data.L("l" + (item.Level + 1)) > 0 && item.Crafted >= data.L("l" + (item.Level + 1)))
			{
				item.Level++;
				ApplyItemBonus(p, item, data.S("l" + item.Level + "B"), recipes, now);
				Emit("ItemLevelUpEvent", D("inventoryItem", item.ToClient()));
			}
			foreach (Item recipe in recipes) Emit("UnlockNewRecipeEvent", recipe.ToClient());
			Emit(DailyGoalCrafted(p, item.Uid, now).ToArray());
		}

		/// <summary>
		/// UpgradeLastStoredItem {slot, gemsPrediction}: raises the item last stored from that slot one
		/// quality, for InventoryItem.CalculateRepairCost gems at its quality; once, above the item's
		/// mQual and below 5, while one is still held. Answer: InventoryChangeEvent, GemsChangeEvent.
		/// </summary>
		[Command]
		void UpgradeLastStoredItem(Command c)
		{
			Player p = Player;
			Slot slot = CraftSlotOf(p, c.Get("slot"));
			Item item = slot == null ? null : p.FindItem(slot.LastUid);
			long q = slot == null ? 0 : slot.LastQuality;
			long gems = item == null ? 0 : UpgradeGems(item.Uid, q);
			string refusal = item == null ? "nothing stored"
				: q <= item.MinQuality || q >= 5 || item.Q[q] <= 0 ? "can't upgrade that quality"
				: p.Gems < gems ? "not enough gems" : null;
			if (refusal != null)
			{
				Server.Log("UpgradeLastStoredItem {0} refused: {1}", c.Str("slot"), refusal);
				if (item != null) Emit("InventoryChangeEvent", item.ToClient());
				Emit(Gems(p));
				return;
			}
			p.Gems -= gems;
			item.Q[q]--;
			item.Q[q + 1]++;
			slot.LastUid = null;
			Emit("InventoryChangeEvent", item.ToClient());
			Emit(Gems(p));
		}

		/// <summary>
		/// FinishSlotCraft {slot, gemsPrediction}: ends a running craft or fusion now, for the gems
		/// of the craftingCurves at the seconds left (Slot.instantGemCost); slot "module" is the
		/// module upgrade (Handlers/Modules.cs). Answer: SlotUpdateEvent, GemsChangeEvent.
		/// </summary>
		[Command]
		void FinishSlotCraft(Command c)
		{
			if (c.Str("slot") == "module") { FinishModuleUpgrade(c); return; }
			Player p = Player;
			long now = Clock.Now;
			Slot slot = CraftSlotOf(p, c.Get("slot"));
			long gems = slot == null ? 0 : (long)Math.Ceiling(Curve("craftingCurves", Clock.SecondsIn(slot.CompleteAt, now)));
			string refusal = slot == null || slot.Type == null ? "nothing running"
				: slot.CompleteAt <= now ? "already done"
				: p.Gems < gems ? "not enough gems" : null;
			if (refusal != null)
			{
				Server.Log("FinishSlotCraft {0} refused: {1}", c.Str("slot"), refusal);
				if (slot != null) Emit("SlotUpdateEvent", slot.ToClient(now));
				Emit(Gems(p));
				return;
			}
			p.Gems -= gems;
			slot.CompleteAt = now;
			slot.PausedAt = 0;
			Emit("SlotUpdateEvent", slot.ToClient(now));
			Emit(Gems(p));
		}

		/// <summary>
		/// CancelSlotCraft {slot}: stops a craft or fusion and gives back what it took (not the gems
		/// of an auto-craft); slot "module" is the module upgrade (Handlers/Modules.cs). Answer:
		/// SlotUpdateEvent, then ResourceChangeEvent and InventoryChangeEvent for what came back.
		/// </summary>
		[Command]
		void CancelSlotCraft(Command c)
		{
			if (c.Str("slot") == "module") { CancelModuleUpgrade(c); return; }
			Player p = Player;
			long now = Clock.Now;
			Slot slot = CraftSlotOf(p, c.Get("slot"));
			if (slot == null || (slot.Type != "item" && slot.Type != "fusion"))
			{
				Server.Log("CancelSlotCraft {0} refused: nothing running", c.Str("slot"));
				if (slot != null) Emit("SlotUpdateEvent", slot.ToClient(now));
				return;
			}
			var resources = slot.UsedResources.Keys.ToList();
			var items = slot.UsedItems.Select(x => x.U).Concat(slot.FusionItems.Select(x => x.U)).Distinct().ToList();
			foreach (var kv in slot.UsedResources) p.FindResource(kv.Key).Stored += kv.Value;
			foreach (FusionPart part in slot.UsedItems.Concat(slot.FusionItems)) p.GetItem(part.U).Q[part.Q]++;
			slot.Clear();
			Emit("SlotUpdateEvent", slot.ToClient(now));
			foreach (string uid in resources) Emit("ResourceChangeEvent", p.FindResource(uid).ToClient(now));
			foreach (string uid in items) Emit("InventoryChangeEvent", p.FindItem(uid).ToClient());
		}

		/// <summary>
		/// UnlockNextSlot {useGems, gemsPrediction, kind}: unlocks the first locked slot of that kind
		/// ("slots" to craft, "employees", "quests", "trades") for its price in the kind's table of
		/// levels (craftSlotLevels...): its gems, or its gold once the player has its level. Answer:
		/// UnlockNextSlotEvent, and the gold or gems.
		/// </summary>
		[Command]
		void UnlockNextSlot(Command c)
		{
			Player p = Player;
			string kind = c.Str("kind");
			var (locked, table) = kind switch
			{
				"slots" => (p.Slots.Where(s => s.Locked).Select(s => (s.Index, Unlock: (Action)(() => s.Locked = false))), "craftSlotLevels"),
				"employees" => (p.Employees.Where(e => e.Locked).Select(e => (e.Index, Unlock: (Action)(() => e.Locked = false))), "employeeSlotLevels"),
				"quests" => (p.Quests.Where(q => q.Locked).Select(q => (q.Index, Unlock: (Action)(() => q.Locked = false))), "questSlotLevels"),
				"trades" => (p.Trades.Where(t => t.Locked).Select(t => (t.Index, Unlock: (Action)(() => t.Locked = false))), "tradeSlotLevels"),
				_ => (null, null)
			};
			if (locked == null) { Server.Log("UnlockNextSlot: no slots of kind {0}", kind); return; }
			var next = locked.OrderBy(s => s.Index).FirstOrDefault();
			var level = next.Unlock == null ? null : Data.At(table, next.Index);
			bool useGems = c.Bool("useGems");
			string refusal = level == null ? "no slot to unlock"
				: useGems && p.Gems < level.L("gems") ? "not enough gems"
				: !useGems && p.Level < level.L("level") ? "player level too low"
				: !useGems && p.Gold < level.L("gold") ? "not enough gold" : null;
			if (refusal != null) { Server.Log("UnlockNextSlot {0}: {1}", kind, refusal); Emit(useGems ? Gems(p) : Gold(p)); return; }

			if (useGems) p.Gems -= level.L("gems"); else p.Gold -= level.L("gold");
			next.Unlock();
			Emit(Ev("UnlockNextSlotEvent", D("index", next.Index, "kind", kind)), useGems ? Gems(p) : Gold(p));
		}

		/// <summary>
		/// UnlockSlotAutoCraft {slot, gemsPrediction}: makes an unlocked craft slot an auto-craft slot
		/// for precraftSlot{n}Price gems, n the auto slots owned + 1 (User.GetNextAutoSlotPrice).
		/// Answer: SlotUpdateEvent, GemsChangeEvent.
		/// </summary>
		[Command]
		void UnlockSlotAutoCraft(Command c)
		{
			Player p = Player;
			Slot slot = CraftSlotOf(p, c.Get("slot"));
			int owned = p.Slots.Count(s => s.Auto);
			long gems = owned < 9 ? Data.ConstLong("precraftSlot" + (owned + 1) + "Price") : 0;
			string refusal = slot == null || slot.Locked ? "no such slot" : slot.Auto ? "already auto" : gems <= 0 ? "no auto slot left"
				: p.Gems < gems ? "not enough gems" : null;
			if (refusal != null)
			{
				Server.Log("UnlockSlotAutoCraft {0} refused: {1}", c.Str("slot"), refusal);
				if (slot != null) Emit("SlotUpdateEvent", slot.ToClient(Clock.Now));
				Emit(Gems(p));
				return;
			}
			p.Gems -= gems;
			slot.Auto = true;
			Emit("SlotUpdateEvent", slot.ToClient(Clock.Now));
			Emit(Gems(p));
		}

		/// <summary>
		/// FuseItems {slot, items: five {u, q}}: fuses five held items, none a chest or "si" and none
		/// above the modifier's fusion_max level, in a free slot. The result is drawn as the client's
		/// FusionControl shows its odds: each uid weighs 2^(times given), each quality likewise, the
		/// quality comes one higher (5 at most). It takes a minute per level of the result, which the slot
		/// holds as its uid and quality (the client's FusionControl shows it). Answer: SlotFusionEvent{..., fItems}, InventoryChangeEvent per part.
		/// </summary>
		[Command]
		void FuseItems(Command c)
		{
			Player p = Player;
			long now = Clock.Now;
			Slot slot = CraftSlotOf(p, c.Get("slot"));
			long max = Json.Long(Modifier.Compute(p)["fusion_max"]);
			var parts = c.List("items").Select(x => Json.Obj(x)).Where(x => x != null)
				.Select(x => new FusionPart { U = Json.Str(x.GetValueOrDefault("u")), Q = Json.Long(x.GetValueOrDefault("q")) }).ToList();
			string refusal = slot == null || !slot.IsFree ? "no free slot" : max <= 0 ? "no fusion table"
				: parts.Count != 5 ? "not five items"
				: parts.Any(x => FusionRefusal(p, x, max)) ? "an item can't be fused"
				: parts.GroupBy(x => (x.U, x.Q)).Any(g => p.FindItem(g.Key.U).Q[g.Key.Q] < g.Count()) ? "not enough held" : null;
			if (refusal != null)
			{
				Server.Log("FuseItems refused: {0}", refusal);
				if (slot != null) Emit("SlotUpdateEvent", slot.ToClient(now));
				return;
			}

			foreach (FusionPart part in parts) p.FindItem(part.U).Q[part.Q]--;
			string uid = WeightedDraw(parts.Select(x => x.U));
			long quality = Math.Min(5, long.Parse(WeightedDraw(parts.Select(x => x.Q.ToString()))) + 1);
			long length = 60000 * Math.Max(1, Data.Record("items", uid).L("level"));
			slot.Type = "fusion";
			slot.Uid = uid;
			slot.Quality = quality;
			slot.FusionItems.AddRange(parts);
			slot.Begin = now;
			slot.End = now + length;
			slot.CompleteAt = now + length;
			var data = slot.ToClient(now);
			Emit("SlotFusionEvent", D("index", slot.Index, "type", slot.Type, "uid", slot.Uid, "begin", slot.Begin, "end", slot.End,
				"secondsCompletedIn", data["secondsCompletedIn"], "fItems", data["fItems"]));
			foreach (string part in parts.Select(x => x.U).Distinct()) Emit("InventoryChangeEvent", p.FindItem(part).ToClient());
		}

		/// <summary>CompleteFusion {slot}: the finished fusion's result goes to the inventory. Answer: CompleteFusionEvent, InventoryChangeEvent, SlotUpdateEvent.</summary>
		[Command]
		void CompleteFusion(Command c)
		{
			Player p = Player;
			long now = Clock.Now;
			Slot slot = CraftSlotOf(p, c.Get("slot"));
			if (slot == null || slot.Type != "fusion" || slot.CompleteAt > now)
			{
				Server.Log("CompleteFusion {0} refused: no finished fusion", c.Str("slot"));
				if (slot != null) Emit("SlotUpdateEvent", slot.ToClient(now));
				return;
			}
			Item item = p.GetItem(slot.Uid);
			item.Q[slot.Quality]++;
			Emit("CompleteFusionEvent", D("index", slot.Index, "uid", item.Uid, "quality", slot.Quality));
			slot.Clear();
			Emit("InventoryChangeEvent", item.ToClient());
			Emit("SlotUpdateEvent", slot.ToClient(now));
		}

		/// <summary>
		/// PurchaseBlueprint {uid}: learns the recipe of a blueprint item (rare 1 or 2, not known yet)
		/// for floor((level × blueprintCostLevelMult) ^ blueprintCostLevelPow) fragments (the card's
		/// cost). Answer: UnlockNewRecipeEvent, UpdateUserEvent{bpf}; refused, UpdateUserEvent{bpf}.
		/// </summary>
		[Command]
		void PurchaseBlueprint(Command c)
		{
			Player p = Player;
			var data = Data.Record("items", c.Str("uid"));
			Item held = data == null ? null : p.FindItem(data.S("uid"));
			long cost = data == null ? 0 : (long)Math.Floor(MathF.Pow(data.L("level") * (float)Data.ConstDouble("blueprintCostLevelMult"), (float)Data.ConstDouble("blueprintCostLevelPow")));
			string refusal = data == null || data.L("rare") < 1 || data.L("rare") > 2 ? "not a blueprint"
				: held != null && held.CanCraft ? "already known"
				: p.BlueprintFragments < cost ? "not enough fragments" : null;
			if (refusal != null)
			{
				Server.Log("PurchaseBlueprint {0} refused: {1}", c.Str("uid"), refusal);
				Emit("UpdateUserEvent", D("bpf", p.BlueprintFragments));
				return;
			}
			p.BlueprintFragments -= cost;
			Item item = p.GetItem(data.S("uid"));
			item.CanCraft = true;
			item.UnlockDate = Clock.Now;
			Emit("UnlockNewRecipeEvent", item.ToClient());
			Emit("UpdateUserEvent", D("bpf", p.BlueprintFragments));
		}

		/// <summary>DeleteInventoryItems {items: [{uid, quality, quantity}] as strings}: trashes up to what is held. Answer: InventoryChangeEvent per item.</summary>
		[Command]
		void DeleteInventoryItems(Command c)
		{
			Player p = Player;
			var touched = new List<Item>();
			foreach (var entry in c.List("items").Select(x => Json.Obj(x)).Where(x => x != null))
			{
				Item item = p.FindItem(Json.Str(entry.GetValueOrDefault("uid")));
				long q = Json.Long(entry.GetValueOrDefault("quality")), n = Json.Long(entry.GetValueOrDefault("quantity"));
				if (item == null || q < 0 || q > 5 || n <= 0) { Server.Log("DeleteInventoryItems: skipped {0}", Json.Write(entry)); continue; }
				item.Q[q] -= Math.Min(n, item.Q[q]);
				if (!touched.Contains(item)) touched.Add(item);
			}
			foreach (Item item in touched) Emit("InventoryChangeEvent", item.ToClient());
		}

		/// <summary>FavoriteItem {itemUid, favorite}. Answer: InventoryChangeEvent.</summary>
		[Command]
		void FavoriteItem(Command c)
		{
			Item item = Player.FindItem(c.Str("itemUid"));
			if (item == null) { Server.Log("FavoriteItem: no item {0}", c.Str("itemUid")); return; }
			item.Favorite = c.Bool("favorite");
			Emit("InventoryChangeEvent", item.ToClient());
		}

		/// <summary>DisableItem {itemUid, disable, quality}: a disabled quality isn't offered to customers. Answer: InventoryChangeEvent.</summary>
		[Command]
		void DisableItem(Command c)
		{
			Item item = Player.FindItem(c.Str("itemUid"));
			long q = c.Long("quality");
			if (item == null || q < 0 || q > 5) { Server.Log("DisableItem: no item {0} quality {1}", c.Str("itemUid"), q); return; }
			item.Disabled[q] = c.Bool("disable");
			Emit("InventoryChangeEvent", item.ToClient());
		}

		/// <summary>A craft slot by the index a command gives, or null.</summary>
		static Slot CraftSlotOf(Player p, object index)
		{
			if (index == null || index is string s && !long.TryParse(s, out _)) return null;
			long i = Json.Long(index);
			return p.Slots.FirstOrDefault(x => x.Index == i);
		}

		/// <summary>The inventory count the client checks against storage_capacity: everything but chests and "si" items.</summary>
		static long InventoryCount(Player p)
		{
			return p.Inventory.Where(x => Server.Data.Record("items", x.Uid).S("type") is not ("si" or "ch")).Sum(x => x.Total());
		}

		/// <summary>InventoryItem.BuildRequirements: resources and parts (a part's mRes added to each), null when an auto part can't be made.</summary>
		static Dictionary<string, CraftNeed> CraftNeeds(Player p, Item item, long quantity, bool auto, Dictionary<string, CraftNeed> needs = null)
		{
			needs ??= new Dictionary<string, CraftNeed>();
			var data = Server.Data.Record("items", item.Uid);
			void Add(string key, string uid, bool isItem, long value, long quality)
			{
				long n = (value + Json.Long(item.ModifiedResources.GetValueOrDefault(uid))) * quantity;
				if (needs.TryGetValue(key, out CraftNeed need)) need.Quantity += n;
				else needs[key] = new CraftNeed { Uid = uid, IsItem = isItem, Quantity = n, Quality = quality };
			}
			foreach (string res in StaticData.Resources)
				if (data.L(res) != 0) Add(res, res, false, data.L(res), 0);
			for (int i = 1; i <= 2; i++)
			{
				string uid = data.S("item" + i);
				if (string.IsNullOrEmpty(uid)) continue;
				long q = data.L("i" + i + "q"), count = data.L("i" + i + "c");
				if (data.S("i" + i + "t") == "si" || !auto) { Add(uid + q, uid, true, count, q); continue; }
				Item part = p.FindItem(uid);
				if (part == null || !part.CanCraft || part.MinQuality < q) return null;
				if (CraftNeeds(p, part, (count + Json.Long(item.ModifiedResources.GetValueOrDefault(uid))) * quantity, true, needs) == null) return null;
			}
			return needs;
		}

		/// <summary>InventoryItem.HaveRequirements: each resource stored, each part held at its quality or above.</summary>
		static bool CraftNeedsMet(Player p, Dictionary<string, CraftNeed> needs)
		{
			foreach (CraftNeed need in needs.Values)
			{
				if (!need.IsItem)
				{
					Resource r = p.FindResource(need.Uid);
					if (r == null || r.Stored < need.Quantity) return false;
					continue;
				}
				Item part = p.FindItem(need.Uid);
				if (part == null || part.Q.Skip((int)need.Quality).Sum() < need.Quantity) return false;
			}
			return true;
		}

		/// <summary>The resources and parts of these needs as they are now.</summary>
		void EmitNeeds(Player p, IEnumerable<CraftNeed> needs)
		{
			long now = Clock.Now;
			foreach (CraftNeed need in needs)
			{
				if (!need.IsItem) { Resource r = p.FindResource(need.Uid); if (r != null) Emit("ResourceChangeEvent", r.ToClient(now)); }
				else { Item part = p.FindItem(need.Uid); if (part != null) Emit("InventoryChangeEvent", part.ToClient()); }
			}
		}

		/// <summary>InventoryItem.HaveDisciplines: points and capacity for each discipline the item needs; with auto, likewise for its parts that aren't "si".</summary>
		static bool CraftDisciplines(Player p, Dictionary<string, object> modifier, Item item, bool auto)
		{
			var data = Server.Data.Record("items", item.Uid);
			foreach (string disc in StaticData.Disciplines.Where(x => x != "mastery"))
				if (data.L(disc) != 0 && Math.Min(Json.Long(modifier[disc]), Json.Long(modifier[disc + "_capacity"])) <= 0) return false;
			if (!auto) return true;
			for (int i = 1; i <= 2; i++)
			{
				string uid = data.S("item" + i);
				if (string.IsNullOrEmpty(uid) || Server.Data.Record("items", uid).S("type") == "si") continue;
				Item part = p.FindItem(uid);
				if (part == null || !part.CanCraft || !CraftDisciplines(p, modifier, part, true)) return false;
			}
			return true;
		}

		/// <summary>
		/// InventoryItem.craftingTime in ms: a minute per point needed over min(points, capacity) of
		/// each discipline, times bTime, minimumCraftTimeSeconds at least; with auto, craftingTimeAuto
		/// adds the auto time of each held part that isn't "si".
		/// </summary>
		static long CraftMs(Player p, Dictionary<string, object> modifier, Item item, bool auto)
		{
			var data = Server.Data.Record("items", item.Uid);
			double total = 0;
			foreach (string disc in StaticData.Disciplines.Where(x => x != "mastery"))
			{
				long need = data.L(disc);
				long have = Math.Min(Json.Long(modifier[disc]), Json.Long(modifier[disc + "_capacity"]));
				if (need > 0 && have > 0) total += (double)need / have * 60000;
			}
			long ms = (long)Math.Max(Server.Data.ConstLong("minimumCraftTimeSeconds") * 1000, total * item.BTime);
			if (!auto) return ms;
			for (int i = 1; i <= 2; i++)
			{
				string uid = data.S("item" + i);
				if (string.IsNullOrEmpty(uid) || Server.Data.Record("items", uid).S("type") == "si") continue;
				Item part = p.FindItem(uid);
				if (part != null) ms += CraftMs(p, modifier, part, true);
			}
			return ms;
		}

		/// <summary>The quality steps above mQual a craft gives: the highest quality whose luck reached 1 (see StoreItem).</summary>
		static long RollQuality(Player p, Dictionary<string, object> modifier)
		{
			double mastery = Json.Double(modifier["mastery"]);
			for (int q = 1; q <= 5; q++)
				p.QualityLuck[q] += Server.Data.ConstDouble("quality" + q + "pBase") + Server.Data.ConstDouble("quality" + q + "pInc") * mastery;
			for (int q = 5; q >= 1; q--)
			{
				if (p.QualityLuck[q] < 1 - 1e-9) continue;
				p.QualityLuck[q] -= 1;
				return q;
			}
			return 0;
		}

		/// <summary>An item level's bonus (StaticData.BuildItems' forms): a recipe, price*x, time*x, quality+n, power=uid,quality, or resource-n.</summary>
		static void ApplyItemBonus(Player p, Item item, string bonus, List<Item> recipes, long now)
		{
			if (string.IsNullOrEmpty(bonus)) return;
			string[] split = bonus.Split('*', '+', '=', '-');
			double value = split.Length == 2 && double.TryParse(split[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v) ? v : 0;
			if (split.Length == 2 && split[0] == "price") item.Price = (long)Math.Round(item.Price * value);
			else if (split.Length == 2 && split[0] == "time") item.BTime = bonus.Contains('*') ? item.BTime * value : value;
			else if (split.Length == 2 && split[0] == "quality") item.MinQuality = Math.Min(5, item.MinQuality + (long)value);
			else if (split.Length == 2 && split[0] == "power")
			{
				// New dictionaries: the events already built for this reply hold the old ones.
				string[] power = split[1].Split(',');
				item.Powers = new Dictionary<string, object>(item.Powers) { [power[0]] = power.Length > 1 && long.TryParse(power[1], out long q) ? q : 0L };
			}
			else if (split.Length == 2 && bonus[split[0].Length] == '-')
				item.ModifiedResources = new Dictionary<string, object>(item.ModifiedResources) { [split[0]] = Json.Long(item.ModifiedResources.GetValueOrDefault(split[0])) - (long)value };
			else if (Server.Data.Record("items", bonus) != null)
			{
				Item recipe = p.GetItem(bonus);
				if (recipe.CanCraft) return;
				recipe.CanCraft = true;
				recipe.UnlockDate = now;
				recipes.Add(recipe);
			}
		}

		/// <summary>Item xp to each hired worker with points in a discipline the item needs, below its max level (modifier &lt;uid&gt;_max_level).</summary>
		void EmitWorkersXp(Player p, Dictionary<string, object> modifier, Dictionary<string, object> item)
		{
			long xp = item.L("xp");
			foreach (Employee e in p.Employees.Where(x => x.Uid != null))
			{
				Worker w = p.FindWorker(e.Uid);
				var data = Data.Record("workers", e.Uid);
				long max = Json.Long(modifier.GetValueOrDefault(e.Uid + "_max_level"));
				if (w == null || xp <= 0 || w.Level >= max) continue;
				if (!StaticData.Disciplines.Any(d => d != "mastery" && item.L(d) > 0 && w.Disciplines.GetValueOrDefault(d) > 0)) continue;
				w.Xp += xp;
				bool up = false;
				while (w.Level < max)
				{
					var next = Data.At("workerLevels", w.Level);
					long needed = next == null ? 0 : (long)(next.L("xp") * data.D("xpScale"));
					if (next == null || w.Xp < needed) break;
					w.Xp -= needed;
					w.Level++;
					w.Free += data.L("pointsPerLevel");
					up = true;
				}
				Emit("WorkerGainXpEvent", D("worker", w.ToClient(), "gained", xp));
				if (up) Emit("WorkerLevelUpEvent", D("worker", w.ToClient()));
			}
		}

		/// <summary>InventoryItem.CalculateRepairCost: the repairCurves at the item's price, × quality{q}Multiplier × 0.1, floored, 1 at least.</summary>
		static long UpgradeGems(string uid, long quality)
		{
			double value = Curve("repairCurves", Server.Data.Record("items", uid).L("price")) * Server.Data.ConstDouble("quality" + quality + "Multiplier") * 0.1;
			return Math.Max(1, (long)Math.Floor(value));
		}

		/// <summary>Whether a fusion part can't go in: unknown or not held, a chest or "si", or above the fusion level.</summary>
		static bool FusionRefusal(Player p, FusionPart part, long max)
		{
			var data = Server.Data.Record("items", part.U);
			return data == null || p.FindItem(part.U) == null || part.Q < 0 || part.Q > 5
				|| data.S("type") is "ch" or "si" || data.L("level") > max;
		}

		/// <summary>A value drawn among these, each distinct one weighing 2 to the times it is given.</summary>
		static string WeightedDraw(IEnumerable<string> values)
		{
			var weights = values.GroupBy(x => x).Select(g => (g.Key, Weight: Math.Pow(2, g.Count()))).ToList();
			double roll = Server.Random.NextDouble() * weights.Sum(x => x.Weight);
			foreach (var w in weights)
			{
				if (roll < w.Weight) return w.Key;
				roll -= w.Weight;
			}
			return weights[^1].Key;
		}
	}
}
