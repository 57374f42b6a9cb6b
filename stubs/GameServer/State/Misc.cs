// Stand-in game server: the smaller parts of a player (roulette, shopkeeper, daily goal, temporary power, achievements, adventures).
using System.Collections.Generic;
using System.Linq;

namespace GameServer
{
	/// <summary>The client's Roulette: free Spins, RewardedSpins, the next free spin at NextAt (ms), the wheel's Seed.</summary>
	public class Roulette
	{
		public long Streak, Last, Spins, RewardedSpins, NextAt, Seed;

		public Dictionary<string, object> ToClient(long now)
		{
			return new Dictionary<string, object>
			{
				{ "streak", Streak }, { "last", Last }, { "spins", Spins }, { "rSpins", RewardedSpins },
				{ "secondsNextIn", Clock.SecondsIn(NextAt, now) }, { "seed", Seed },
			};
		}
	}

	/// <summary>The client's Shopkeeper: gender, the customization uid worn per part (null for none), the unlocked uids.</summary>
	public class Shopkeeper
	{
		public static readonly string[] Parts = { "face", "tattoo", "hair", "hat", "cape", "wings", "leftArm", "color_skin", "color_hair", "color_shirt", "color_pants", "color_eyes" };

		public string Gender = "m";
		public Dictionary<string, string> Worn = new Dictionary<string, string>();
		public List<string> Unlocks = new List<string>();

		public Dictionary<string, object> ToClient()
		{
			var d = new Dictionary<string, object> { { "gender", Gender } };
			foreach (string part in Parts) d[part] = Worn.GetValueOrDefault(part);
			d["unlocks"] = Unlocks.Cast<object>().ToList();
			return d;
		}
	}

	/// <summary>The client's DailyGoal; Uid null while there is none. EndsAt in ms.</summary>
	public class DailyGoal
	{
		public string Uid, Type, What;
		public long Quantity, Extra, Current, Streak, Start, EndsAt;

		public Dictionary<string, object> ToClient(long now)
		{
			return new Dictionary<string, object>
			{
				{ "uid", Uid }, { "type", Type }, { "what", What }, { "quan", Quantity }, { "ext", Extra },
				{ "curr", Current }, { "streak", Streak }, { "start", Start }, { "secondsEndsIn", Clock.SecondsIn(EndsAt, now) },
			};
		}
	}

	/// <summary>The client's TemporaryPower (only "expandInv" exists): Uid null while none runs; times in ms.</summary>
	public class TempPower
	{
		public string Uid;
		public long Begin, End;

		public Dictionary<string, object> ToClient(long now)
		{
			return new Dictionary<string, object> { { "uid", Uid }, { "begin", Begin }, { "end", End }, { "endsIn", Clock.SecondsIn(End, now) } };
		}
	}

	/// <summary>An achievement reached (the client's Achievement); Claimed once its reward is taken.</summary>
	public class Achievement
	{
		public string Uid;
		public bool Claimed;

		public Dictionary<string, object> ToClient() { return new Dictionary<string, object> { { "uid", Uid }, { "claimed", Claimed } }; }
	}

	/// <summary>The progress in one adventure (the client's AdventureStatus): bosses beaten and clears on the current floor.</summary>
	public class AdventureStatus
	{
		public string Uid;
		public long Boss, Clears;

		public Dictionary<string, object> ToClient() { return new Dictionary<string, object> { { "uid", Uid }, { "boss", Boss }, { "clears", Clears } }; }
	}
}
