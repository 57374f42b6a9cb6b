// Stand-in game server, daily goal: from the level at which the objectives panel shows it, a goal a day to craft
// a few of an item whose recipe the player knows; met, it brings a blueprint fragment (what blueprints cost).
using System.Collections.Generic;
using System.Linq;
using static GameServer.Events;

namespace GameServer
{
	public partial class Session
	{
		const long DailyGoalLevel = 6;       // ObjectivesPanel.DAILY_GOAL_MIN_LEVEL
		const long DailyGoalQuantity = 3;

		/// <summary>
		/// Once the last goal's day is over (met or not), a player of that level gets the next one,
		/// "dg_craft_item" on a known recipe drawn at random, for a day: DailyGoalUpdateEvent. A goal
		/// left unmet ends the streak.
		/// </summary>
		[Tick]
		void NextDailyGoal(long now)
		{
			Player p = Player;
			DailyGoal goal = p.Daily;
			if (p.Level < DailyGoalLevel || goal.EndsAt > now) return;
			var known = p.Inventory.Where(i => i.CanCraft).ToList();
			if (known.Count == 0) return;
			if (goal.Uid != null) goal.Streak = 0;
			goal.Uid = "dg_craft_item";
			goal.Type = Data.Record("dailygoals", goal.Uid).S("type");
			goal.What = known[Server.Random.Next(known.Count)].Uid;
			goal.Quantity = DailyGoalQuantity;
			goal.Extra = 0;
			goal.Current = 0;
			goal.Start = now;
			goal.EndsAt = now + DayMs;
			Push(Ev("DailyGoalUpdateEvent", goal.ToClient(now)));
		}

		/// <summary>
		/// A stored item counts toward a running goal to craft it: DailyGoalUpdateEvent. The last one
		/// meets it: a fragment (UpdateUserEvent bpf) and an empty goal, which shows the client's
		/// fragment popup, until the day is over.
		/// </summary>
		IEnumerable<Dictionary<string, object>> DailyGoalCrafted(Player p, string uid, long now)
		{
			DailyGoal goal = p.Daily;
			if (goal.Type != "ci" || goal.Uid == null || goal.What != uid || goal.EndsAt <= now) yield break;
			if (++goal.Current < goal.Quantity)
			{
				yield return Ev("DailyGoalUpdateEvent", goal.ToClient(now));
				yield break;
			}
			p.BlueprintFragments++;
			goal.Streak++;
			goal.Uid = goal.Type = goal.What = null;
			yield return Ev("UpdateUserEvent", D("bpf", p.BlueprintFragments));
			yield return Ev("DailyGoalUpdateEvent", goal.ToClient(now));
		}
	}
}
