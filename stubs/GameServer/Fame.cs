// Stand-in game server: the player's xp and fame level (shared by every job that gives xp).
using System.Collections.Generic;
using static GameServer.Events;

namespace GameServer
{
	public static class Fame
	{
		/// <summary>
		/// Adds xp to the player. The client counts xp from 0 within a level up to the next level's
		/// fameLevels xp (HudControl.cs:104); so each level reached takes that much off, and gives
		/// its fameLevels gems (the reward PlayerLevelUpPopupControl shows), up to maximumFameLevel.
		/// Returns the events: XpChangeEvent{xp, level, levelDelta}, then GemsChangeEvent and the
		/// recomputed modifier (the heroes a level unlocks) when the level changed.
		/// </summary>
		public static List<Dictionary<string, object>> GainXp(Player p, long xp)
		{
			StaticData d = Server.Data;
			long max = d.ConstLong("maximumFameLevel");
			long levelDelta = 0;
			xp = (long)System.Math.Round(xp * (1 + Modifier.XpBoost(p)));   // the city's boosted buildings
			p.Xp += xp;
			while (p.Level < max)
			{
				var next = d.At("fameLevels", p.Level);   // the level p.Level + 1
				if (next == null || p.Xp < next.L("xp")) break;
				p.Xp -= next.L("xp");
				p.Level++;
				p.Gems += next.L("gems");
				levelDelta++;
			}
			var events = new List<Dictionary<string, object>> { Ev("XpChangeEvent", D("xp", p.Xp, "level", p.Level, "levelDelta", levelDelta)) };
			if (levelDelta > 0)
			{
				events.Add(Gems(p));
				events.Add(FullModifier(p));
			}
			return events;
		}
	}
}
