// Stand-in game server, workers area: hire and fire workers, spend and reset their discipline points.
using System;
using System.Collections.Generic;
using System.Linq;
using static GameServer.Events;

namespace GameServer
{
	public partial class Session
	{
		/// <summary>
		/// HireWorker {worker}: puts an unlocked worker (modifier "workers") in the first free
		/// employee slot for its pay in gold; the recipes it starts with become known. Refused
		/// (empty reply) for an unknown, locked or hired worker, no free slot or too little gold.
		/// </summary>
		[Command]
		void HireWorker(Command c)
		{
			Player p = Player;
			Worker w = p.FindWorker(c.Str("worker"));
			Employee free = p.Employees.OrderBy(e => e.Index).FirstOrDefault(e => e.Uid == null && !e.Locked);
			string refusal = w == null ? "unknown worker"
				: !WorkerUnlocked(p, w.Uid) ? "worker locked"
				: p.Employees.Any(e => e.Uid == w.Uid) ? "already hired"
				: free == null ? "no free employee slot"
				: p.Gold < WorkerPay(w) ? "not enough gold" : null;
			if (refusal != null) { Server.Log("HireWorker {0}: {1}", c.Str("worker"), refusal); return; }

			long now = Clock.Now;
			p.Gold -= WorkerPay(w);
			free.Uid = w.Uid;
			Emit(Ev("EmployeeUpdateEvent", free.ToClient(now)), Ev("WorkerUpdateEvent", w.ToClient()), Gold(p));
			foreach (string recipe in StaticData.SplitList(Data.Record("workers", w.Uid).S("startingRecipes")))
			{
				if (Data.Record("items", recipe) == null) continue;
				Item item = p.GetItem(recipe);
				if (item.CanCraft) continue;
				item.CanCraft = true;
				item.UnlockDate = now;
				Emit("InventoryChangeEvent", item.ToClient());
			}
			Emit(FullModifier(p));
		}

		/// <summary>
		/// FireEmployee {worker}: empties the slot of that hired worker (who keeps its level and
		/// points). Refused below player level 5, as the client's CanFireEmployee, and for the
		/// last hired worker.
		/// </summary>
		[Command]
		void FireEmployee(Command c)
		{
			Player p = Player;
			Employee e = p.Employees.FirstOrDefault(x => x.Uid != null && x.Uid == c.Str("worker"));
			string refusal = e == null ? "not hired" : p.Level < 5 ? "player level below 5"
				: p.Employees.Count(x => x.Uid != null) <= 1 ? "last worker" : null;
			if (refusal != null) { Server.Log("FireEmployee {0}: {1}", c.Str("worker"), refusal); return; }

			e.Uid = null;
			Emit(Ev("EmployeeUpdateEvent", e.ToClient(Clock.Now)), FullModifier(p));
		}

		/// <summary>
		/// SetWorkerDisciplines {worker, disciplines: {name: points}}: the new points of every
		/// discipline (a missing one keeps its points). Points are only added, from the worker's
		/// free points, to disciplines it already has; mastery no higher than its best other
		/// discipline. Refused whole otherwise.
		/// </summary>
		[Command]
		void SetWorkerDisciplines(Command c)
		{
			Player p = Player;
			Worker w = p.FindWorker(c.Str("worker"));
			if (w == null) { Server.Log("SetWorkerDisciplines {0}: unknown worker", c.Str("worker")); return; }
			var asked = c.Dict("disciplines");
			var next = StaticData.Disciplines.ToDictionary(d => d, d => asked.ContainsKey(d) ? Json.Long(asked[d]) : w.Disciplines.GetValueOrDefault(d));
			long spent = next.Sum(kv => kv.Value - w.Disciplines.GetValueOrDefault(kv.Key));
			string refusal = next.Any(kv => kv.Value < w.Disciplines.GetValueOrDefault(kv.Key)) ? "points taken off"
				: next.Any(kv => w.Disciplines.GetValueOrDefault(kv.Key) == 0 && kv.Value > 0) ? "discipline not held"
				: spent > w.Free ? "not enough free points"
				: next["mastery"] > w.Disciplines.GetValueOrDefault("mastery") && next["mastery"] > next.Where(kv => kv.Key != "mastery").Max(kv => kv.Value) ? "mastery above the best discipline"
				: spent == 0 ? "no change" : null;
			if (refusal != null) { Server.Log("SetWorkerDisciplines {0}: {1}", w.Uid, refusal); return; }

			w.Disciplines = next;
			w.Free -= spent;
			Emit(Ev("WorkerUpdateEvent", w.ToClient()));
			if (p.Employees.Any(e => e.Uid == w.Uid)) Emit(FullModifier(p));
		}

		/// <summary>
		/// ResetWorkerDisciplines {worker, useGems, gemsPrediction}: gives back the points spent on
		/// disciplines (they return to the worker's data) for gold, the worker's reset cost, or gems,
		/// that cost through the gold curve (as the client's DetailWorkerDisciplinesControl prices
		/// them). Refused below player level 5 (CanResetEmployeeSkills), with nothing spent, or
		/// too little gold or gems.
		/// </summary>
		[Command]
		void ResetWorkerDisciplines(Command c)
		{
			Player p = Player;
			Worker w = p.FindWorker(c.Str("worker"));
			var data = Data.Record("workers", w?.Uid);
			long spent = w == null ? 0 : StaticData.Disciplines.Sum(d => w.Disciplines.GetValueOrDefault(d) - data.L(d));
			long gold = w == null ? 0 : WorkerResetCost(w);
			long gems = Math.Max(1, (long)MathF.Ceiling((float)GoldToGems(gold)));
			bool useGems = c.Bool("useGems");
			string refusal = w == null ? "unknown worker" : p.Level < 5 ? "player level below 5" : spent <= 0 ? "nothing to reset"
				: useGems && p.Gems < gems ? "not enough gems" : !useGems && p.Gold < gold ? "not enough gold" : null;
			if (refusal != null) { Server.Log("ResetWorkerDisciplines {0}: {1}", c.Str("worker"), refusal); return; }

			if (useGems) p.Gems -= gems; else p.Gold -= gold;
			foreach (string d in StaticData.Disciplines) w.Disciplines[d] = data.L(d);
			w.Free += spent;
			Emit(Ev("WorkerUpdateEvent", w.ToClient()), useGems ? Gems(p) : Gold(p));
			if (p.Employees.Any(e => e.Uid == w.Uid)) Emit(FullModifier(p));
		}

		/// <summary>The modifier's "workers" list: the workers the player may hire.</summary>
		static bool WorkerUnlocked(Player p, string uid)
		{
			return Modifier.Compute(p)["workers"] is List<object> list && list.Contains(uid);
		}

		/// <summary>The client's Worker.pay: payBase, plus (level-1)^hireLevelPower × payBase × payScale, rounded to a nice number.</summary>
		static long WorkerPay(Worker w)
		{
			var data = Server.Data.Record("workers", w.Uid);
			long result = data.L("payBase");
			result += (long)MathF.Floor(MathF.Pow(w.Level - 1, (float)Server.Data.ConstDouble("hireLevelPower")) * data.L("payBase") * (float)data.D("payScale"));
			return RoundToNiceNumber(result);
		}

		/// <summary>The client's Worker.resetCost: pay × workerResetSkillsFactor.</summary>
		static long WorkerResetCost(Worker w)
		{
			return (long)MathF.Floor(WorkerPay(w) * (float)Server.Data.ConstDouble("workerResetSkillsFactor"));
		}

		/// <summary>The client's Utils.roundToNiceNumber: two significant digits from 100 up.</summary>
		static long RoundToNiceNumber(double value)
		{
			if (Math.Abs(value) < 100) return (long)Math.Round(value, MidpointRounding.AwayFromZero);
			double step = Math.Pow(10, Math.Floor(Math.Log10(Math.Abs(value))) - 1);
			return (long)(Math.Round(value / step, MidpointRounding.AwayFromZero) * step);
		}

		/// <summary>The client's Utils.applySegmentedCurve over goldCurves: the gems worth an amount of gold.</summary>
		static double GoldToGems(long gold)
		{
			var curve = Server.Data.List("goldCurves").Cast<Dictionary<string, object>>().ToList();
			if (curve.Count == 0) return 0;
			var segment = curve[0];
			foreach (var s in curve)
				if (s.L("value") <= gold && s.L("value") >= segment.L("value")) segment = s;
			return segment.D("target") + (gold - segment.L("value")) * segment.D("unit");
		}
	}
}
