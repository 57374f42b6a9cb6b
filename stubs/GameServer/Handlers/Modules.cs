// Stand-in game server, modules area: furniture (buy, place, move, store, upgrade), resource bins, the shop's expansion.
using System;
using System.Collections.Generic;
using System.Linq;
using static GameServer.Events;

namespace GameServer
{
	public partial class Session
	{
		/// <summary>
		/// InstallModule {module: family, x, y, o, useGems, gemsPrediction}: buys the family's level 1
		/// and places it at x, y (o 1: flipped). Gems pay the module's cost, doubled below its level
		/// requirement (GameModule.ExecuteInstall); gold pays costGold. Refused when the family is
		/// unknown, its maximum is owned, the shop's furniture places are taken (appeal furniture
		/// aside, User.ModulesCount) or the price can't be paid: no module then, gold and gems again.
		/// A module making a resource gets an empty bin (the tick fills it).
		/// </summary>
		[Command]
		void InstallModule(Command c)
		{
			Player p = Player;
			long now = Clock.Now;
			var data = Data.Module(c.Str("module"), 1);
			bool useGems = c.Bool("useGems");
			long gems = data == null || !useGems ? 0 : data.L("cost") * (p.Level < data.L("levelRequirement") ? 2 : 1);
			long gold = data == null || useGems ? 0 : data.L("costGold");
			string refusal = data == null ? "no module family " + c.Str("module")
				: p.Modules.Count(m => m.Family == data.S("family")) >= data.L("maximum") ? "maximum owned"
				: data.L("appealScore") == 0 && FurnitureCount(p) >= Data.At("shopLevels", p.ShopLevel).L("maximumFurniture") ? "no furniture place left"
				: p.Gems < gems || p.Gold < gold ? "can't pay " + gold + " gold, " + gems + " gems"
				: null;
			if (refusal != null)
			{
				Server.Log("InstallModule refused: {0}", refusal);
				Emit(Gold(p), Gems(p));
				return;
			}

			var before = Modifier.Compute(p);
			p.Gold -= gold;
			p.Gems -= gems;
			var module = new Module { Id = p.NewId("m"), Family = data.S("family"), Level = 1, X = c.Long("x"), Y = c.Long("y"), O = c.Long("o") };
			p.Modules.Add(module);
			Resource resource = p.FindResource(data.S("resource"));
			if (resource != null)
			{
				var bin = new Bin { ModuleId = module.Id };
				Advance(bin, data.L("capacity"), RateOf(p, resource.Uid), now);
				resource.Bins.Add(bin);
			}
			Emit("InstallModuleEvent", D("module", module.ToClient(), "resource", resource?.ToClient(now), "tryPlace", false));
			Emit(gems > 0 ? Gems(p) : Gold(p));
			EmitModifierChanges(before);
		}

		/// <summary>
		/// MoveModule {module: id, x, y, o}: moves or turns a placed module, or places one back from
		/// storage (limbo) while a furniture place is free. Answer: MoveModuleEvent with the module
		/// as it stands ({error} for an unknown id), and the modifier's changes.
		/// </summary>
		[Command]
		void MoveModule(Command c)
		{
			Player p = Player;
			Module m = p.FindModule(c.Str("module"));
			if (m == null)
			{
				Emit("MoveModuleEvent", D("module", D("error", "no module " + c.Str("module"))));
				return;
			}
			if (m.InLimbo && m.Data.L("appealScore") == 0 && FurnitureCount(p) >= Data.At("shopLevels", p.ShopLevel).L("maximumFurniture"))
			{
				Server.Log("MoveModule refused: no furniture place left for {0}", m.Id);
				Emit("MoveModuleEvent", D("module", m.ToClient()));
				return;
			}
			var before = Modifier.Compute(p);
			m.X = c.Long("x");
			m.Y = c.Long("y");
			m.O = c.Long("o");
			m.InLimbo = false;
			Emit("MoveModuleEvent", D("module", m.ToClient()));
			EmitModifierChanges(before);
		}

		/// <summary>
		/// MoveModuleInLimbo {module: id}: stores a placed module (not the one being upgraded); its
		/// bin keeps what it holds and stops filling. Answer: MoveModuleEvent, the modifier's changes.
		/// </summary>
		[Command]
		void MoveModuleInLimbo(Command c)
		{
			Player p = Player;
			Module m = p.FindModule(c.Str("module"));
			if (m == null || p.ModuleUpgrade.Uid == m.Id)
			{
				Emit("MoveModuleEvent", D("module", m == null ? D("error", "no module " + c.Str("module")) : m.ToClient()));
				return;
			}
			var before = Modifier.Compute(p);
			m.InLimbo = true;
			foreach (Bin bin in p.Resources.SelectMany(r => r.Bins).Where(b => b.ModuleId == m.Id)) bin.Begin = bin.End = bin.NextAt = 0;
			Emit("MoveModuleEvent", D("module", m.ToClient()));
			EmitModifierChanges(before);
		}

		/// <summary>
		/// CraftUpgradeModule {moduleId}: starts the next level of a placed module in the module
		/// upgrade slot for the next level's time, paying its costGold less the boost.upgrade share
		/// (DetailModuleControl). Refused while the slot is busy, at the last level, below the next
		/// level's requirement or without the gold: the slot and the gold are sent again.
		/// </summary>
		[Command]
		void CraftUpgradeModule(Command c)
		{
			Player p = Player;
			long now = Clock.Now;
			Slot slot = p.ModuleUpgrade;
			Module m = p.FindModule(c.Str("moduleId"));
			var next = m == null ? null : Data.Module(m.Family, m.Level + 1);
			long cost = UpgradeGold(p, next);
			if (next == null || m.InLimbo || !slot.IsFree || next.L("levelRequirement") > p.Level || p.Gold < cost)
			{
				Server.Log("CraftUpgradeModule refused: {0}", c.Str("moduleId"));
				Emit("SlotUpdateEvent", slot.ToClient(now));
				Emit(Gold(p));
				return;
			}
			p.Gold -= cost;
			slot.Type = "module";
			slot.Uid = m.Id;
			slot.Begin = now;
			slot.CompleteAt = now + next.L("time") * 1000;
			slot.End = slot.CompleteAt;
			Emit("SlotCraftEvent", D("index", slot.Index, "type", slot.Type, "uid", slot.Uid, "begin", slot.Begin, "end", slot.End,
				"secondsCompletedIn", Clock.SecondsIn(slot.CompleteAt, now)));
			Emit(Gold(p));
		}

		/// <summary>
		/// FinishSlotCraft {slot: "module", gemsPrediction} (the crafting area's command hands the
		/// module slot here): ends the running upgrade now for the gems of the craftingCurves at the
		/// seconds left (Slot.instantGemCost). Answer: the slot done, the gems.
		/// </summary>
		internal void FinishModuleUpgrade(Command c)
		{
			Player p = Player;
			long now = Clock.Now;
			Slot slot = p.ModuleUpgrade;
			long gems = (long)Math.Ceiling(Curve("craftingCurves", Clock.SecondsIn(slot.CompleteAt, now)));
			if (slot.Type != "module" || slot.CompleteAt <= now || p.Gems < gems)
			{
				Server.Log("FinishSlotCraft module refused: {0} gems", gems);
				Emit("SlotUpdateEvent", slot.ToClient(now));
				Emit(Gems(p));
				return;
			}
			p.Gems -= gems;
			slot.CompleteAt = now;
			Emit("SlotUpdateEvent", D("index", slot.Index, "pausedAt", 0L, "secondsCompletedIn", 0L));
			Emit(Gems(p));
		}

		/// <summary>
		/// CancelSlotCraft {slot: "module"} (handed here by the crafting area): stops the running
		/// upgrade and gives its gold back. Answer: the slot emptied, the gold.
		/// </summary>
		internal void CancelModuleUpgrade(Command c)
		{
			Player p = Player;
			Slot slot = p.ModuleUpgrade;
			Module m = slot.Type == "module" ? p.FindModule(slot.Uid) : null;
			if (m != null)
			{
				p.Gold += UpgradeGold(p, Data.Module(m.Family, m.Level + 1));
				slot.Clear();
			}
			Emit("SlotUpdateEvent", slot.ToClient(Clock.Now));
			Emit(Gold(p));
		}

		/// <summary>
		/// UpgradeModule {x, y, o[, slot]}: takes the finished upgrade out of the module upgrade slot
		/// (or of craft slot "slot") and raises the module's level, placing it at x, y, o (all 0
		/// when the client has no shop view: the place is kept). Refused while it isn't finished.
		/// Answer: the slot emptied, MoveModuleEvent, the modifier's changes.
		/// </summary>
		[Command]
		void UpgradeModule(Command c)
		{
			Player p = Player;
			long now = Clock.Now;
			Slot slot = c.Has("slot") ? p.Slots.FirstOrDefault(s => s.Index == c.Long("slot")) : p.ModuleUpgrade;
			Module m = slot != null && slot.Type == "module" ? p.FindModule(slot.Uid) : null;
			if (m == null || slot.CompleteAt > now || Data.Module(m.Family, m.Level + 1) == null)
			{
				Server.Log("UpgradeModule refused: nothing finished to collect");
				if (slot != null) Emit("SlotUpdateEvent", slot.ToClient(now));
				if (m != null) Emit("MoveModuleEvent", D("module", m.ToClient()));
				return;
			}
			var before = Modifier.Compute(p);
			m.Level++;
			if (c.Long("x") != 0 || c.Long("y") != 0 || c.Long("o") != 0)
			{
				m.X = c.Long("x");
				m.Y = c.Long("y");
				m.O = c.Long("o");
			}
			slot.Clear();
			Emit("SlotUpdateEvent", slot.ToClient(now));
			Emit("MoveModuleEvent", D("module", m.ToClient()));
			EmitModifierChanges(before);
		}

		/// <summary>
		/// InstantUpgradeModule {moduleId, x, y, o, gemsPrediction}: raises a placed module's level at
		/// once for the next level's gem cost. Refused for the module being upgraded in the slot,
		/// at the last level, below the next level's requirement or without the gems: the module
		/// and the gems are sent again (the client raised the level and took the gems itself).
		/// </summary>
		[Command]
		void InstantUpgradeModule(Command c)
		{
			Player p = Player;
			Module m = p.FindModule(c.Str("moduleId"));
			var next = m == null ? null : Data.Module(m.Family, m.Level + 1);
			long gems = next.L("cost");
			if (next == null || m.InLimbo || p.ModuleUpgrade.Uid == m.Id || next.L("levelRequirement") > p.Level || p.Gems < gems)
			{
				Server.Log("InstantUpgradeModule refused: {0}", c.Str("moduleId"));
				Emit("MoveModuleEvent", D("module", m == null ? D("error", "no module " + c.Str("moduleId")) : m.ToClient()));
				Emit(Gems(p));
				return;
			}
			var before = Modifier.Compute(p);
			p.Gems -= gems;
			m.Level++;
			m.X = c.Long("x");
			m.Y = c.Long("y");
			m.O = c.Long("o");
			Emit("MoveModuleEvent", D("module", m.ToClient()));
			Emit(Gems(p));
			EmitModifierChanges(before);
		}

		/// <summary>
		/// StoreResource {resource, [moduleId], amount}: moves up to amount from the module's bin (from
		/// every bin of the resource without moduleId) into the resource's store, as far as its
		/// room (the modifier's &lt;uid&gt;_storage) allows. Answer: ResourceChangeEvent {uid, stored}
		/// and UpdateResourcesEvent with the bins emptied (their filling starts again).
		/// </summary>
		[Command]
		void StoreResource(Command c)
		{
			Player p = Player;
			long now = Clock.Now;
			Resource r = p.FindResource(c.Str("resource"));
			if (r == null)
			{
				Server.Log("StoreResource refused: no resource {0}", c.Str("resource"));
				return;
			}
			long want = Math.Min(c.Long("amount"), Storage(p, r.Uid) - r.Stored);
			var changed = new Dictionary<string, object>();
			foreach (Bin bin in r.Bins.Where(b => !c.Has("moduleId") || b.ModuleId == c.Str("moduleId")))
			{
				long take = Math.Min(want, bin.Quantity);
				if (take <= 0) continue;
				bin.Quantity -= take;
				r.Stored += take;
				want -= take;
				Module m = p.FindModule(bin.ModuleId);
				if (m != null && !m.InLimbo) Advance(bin, m.Data.L("capacity"), RateOf(p, r.Uid), now);
				changed[bin.ModuleId] = bin.ToClient(now);
			}
			Emit("ResourceChangeEvent", D("uid", r.Uid, "stored", r.Stored));
			if (changed.Count > 0) Emit("UpdateResourcesEvent", changed);
		}

		/// <summary>
		/// RefillResource {resource, amount, gemsPrediction}: buys amount into the resource's store
		/// for its gem cost (Resource.GemCost: the resource's tier curve, at least 1). Refused
		/// beyond the store's room or without the gems. Answer: ResourceChangeEvent, the gems.
		/// </summary>
		[Command]
		void RefillResource(Command c)
		{
			Player p = Player;
			Resource r = p.FindResource(c.Str("resource"));
			long amount = c.Long("amount");
			long gems = r == null ? 0 : RefillGems(r.Uid, amount);
			if (r == null || amount <= 0 || r.Stored + amount > Storage(p, r.Uid) || p.Gems < gems)
			{
				Server.Log("RefillResource refused: {0} {1} for {2} gems", amount, c.Str("resource"), gems);
				if (r != null) Emit("ResourceChangeEvent", D("uid", r.Uid, "stored", r.Stored));
				Emit(Gems(p));
				return;
			}
			p.Gems -= gems;
			r.Stored += amount;
			Emit("ResourceChangeEvent", D("uid", r.Uid, "stored", r.Stored));
			Emit(Gems(p));
		}

		/// <summary>
		/// UpgradeShop {useGems, gemsPrediction}: expands the shop to the next shopLevels entry for
		/// its gems, or its gold cost less the boost.upgrade share (DetailUpgradeShopControl); the
		/// visitor places up to its maximumVisitors open. Refused at the last level or without the
		/// price: the gold and gems again. Answer: UpgradeShopEvent {level, unlockedVisitors}.
		/// </summary>
		[Command]
		void UpgradeShop(Command c)
		{
			Player p = Player;
			var next = Data.At("shopLevels", p.ShopLevel + 1);
			bool useGems = c.Bool("useGems");
			long gems = useGems ? next.L("gems") : 0;
			long gold = useGems ? 0 : UpgradeGoldOf(p, next.L("cost"));
			if (next == null || p.Gems < gems || p.Gold < gold)
			{
				Server.Log("UpgradeShop refused: level {0}, {1} gold, {2} gems", p.ShopLevel + 1, gold, gems);
				Emit(Gold(p), Gems(p));
				return;
			}
			p.Gems -= gems;
			p.Gold -= gold;
			p.ShopLevel++;
			var unlocked = new List<object>();
			foreach (Visitor v in p.Visitors.Where(v => v.Locked && v.Index < next.L("maximumVisitors")))
			{
				v.Locked = false;
				unlocked.Add(D("index", v.Index, "locked", false));
			}
			Emit("UpgradeShopEvent", D("level", p.ShopLevel, "unlockedVisitors", unlocked));
			Emit(useGems ? Gems(p) : Gold(p));
		}

		/// <summary>Once a second: the bins filled since the last tick, pushed as UpdateResourcesEvent {moduleId: bin}.</summary>
		[Tick]
		void FillBinsTick(long now)
		{
			var changed = FillBins(Player, now);
			if (changed.Count > 0) Push(Ev("UpdateResourcesEvent", changed.ToDictionary(b => b.ModuleId, b => (object)b.ToClient(now))));
		}

		/// <summary>
		/// Brings every bin of a placed module up to now: one unit each hour / &lt;uid&gt;_rate (the
		/// modifier's, per hour) while it holds less than the module's capacity. Gives the bins changed.
		/// </summary>
		public static List<Bin> FillBins(Player p, long now)
		{
			var modifier = Modifier.Compute(p);
			var changed = new List<Bin>();
			foreach (Resource r in p.Resources)
			{
				long rate = Json.Long(modifier.GetValueOrDefault(r.Uid + "_rate"));
				foreach (Bin bin in r.Bins)
				{
					Module m = p.FindModule(bin.ModuleId);
					if (m != null && !m.InLimbo && Advance(bin, m.Data.L("capacity"), rate, now)) changed.Add(bin);
				}
			}
			return changed;
		}

		/// <summary>
		/// A bin's filling: while below capacity at a rate above 0, a unit comes at NextAt, the end of
		/// the period Begin..End (ms) of an hour / rate; else no period. True when the bin changed.
		/// </summary>
		static bool Advance(Bin bin, long capacity, long rate, long now)
		{
			if (bin.Quantity >= capacity || rate <= 0)
			{
				if (bin.NextAt == 0) return false;
				bin.Begin = bin.End = bin.NextAt = 0;
				return true;
			}
			long period = 3600000 / rate;
			if (bin.NextAt == 0)
			{
				bin.Begin = now;
				bin.End = bin.NextAt = now + period;
				return true;
			}
			bool changed = false;
			while (bin.NextAt <= now && bin.Quantity < capacity)
			{
				bin.Quantity++;
				bin.Begin = bin.NextAt;
				bin.End = bin.NextAt = bin.Begin + period;
				changed = true;
			}
			if (bin.Quantity >= capacity) bin.Begin = bin.End = bin.NextAt = 0;
			return changed;
		}

		/// <summary>The placed modules that take a furniture place (User.ModulesCount: not appeal furniture).</summary>
		static int FurnitureCount(Player p)
		{
			return p.Modules.Count(m => !m.InLimbo && m.Data.L("appealScore") == 0);
		}

		static long RateOf(Player p, string resource) { return Json.Long(Modifier.Compute(p).GetValueOrDefault(resource + "_rate")); }

		static long Storage(Player p, string resource) { return Json.Long(Modifier.Compute(p).GetValueOrDefault(resource + "_storage")); }

		/// <summary>The gold of the next level (null: none), less the modifier's boost.upgrade share, floored.</summary>
		static long UpgradeGold(Player p, Dictionary<string, object> next) { return next == null ? 0 : UpgradeGoldOf(p, next.L("costGold")); }

		static long UpgradeGoldOf(Player p, long cost)
		{
			return (long)Math.Floor(cost * (1 - Json.Double(Modifier.Compute(p).GetValueOrDefault("boost.upgrade"))));
		}

		/// <summary>Resource.GemCost: gems and mana on the tier 3 curve, steel, hardwood, fabric and oil on tier 2, the others on tier 1.</summary>
		static long RefillGems(string resource, long amount)
		{
			string curve = resource == "gems" || resource == "mana" ? "resourceT3Curves"
				: resource == "steel" || resource == "hardwood" || resource == "fabric" || resource == "oil" ? "resourceT2Curves" : "resourceT1Curves";
			return Math.Max(1, (long)Math.Ceiling(Curve(curve, amount)));
		}

		/// <summary>Utils.applySegmentedCurve on a curve section: target + (x - value) * unit of the last point at or below x.</summary>
		static double Curve(string section, long x)
		{
			var points = Server.Data.List(section).Cast<Dictionary<string, object>>().ToList();
			if (points.Count == 0) return 0;
			var segment = points[0];
			foreach (var point in points)
				if (point.L("value") <= x && point.L("value") >= segment.L("value")) segment = point;
			return segment.L("target") + (x - segment.L("value")) * segment.D("unit");
		}

		/// <summary>Adds UpdateModifierEvent with the modifier keys whose values changed since before (the client merges them).</summary>
		void EmitModifierChanges(Dictionary<string, object> before)
		{
			var changes = new Dictionary<string, object>();
			foreach (var kv in Modifier.Compute(Player))
				if (!before.TryGetValue(kv.Key, out object old) || Json.Write(old) != Json.Write(kv.Value)) changes[kv.Key] = kv.Value;
			if (changes.Count > 0) Emit("UpdateModifierEvent", changes);
		}
	}
}
