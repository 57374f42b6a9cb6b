// Stand-in game server: one player's whole state, and the user object of SignInEvent built from it.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GameServer
{
	/// <summary>
	/// Everything the server keeps for one player; serialised as is to the state file. Times are
	/// stored in ms since the epoch and sent as the client reads them (see Clock.SecondsIn).
	/// </summary>
	public class Player
	{
		// Identity and sign-in: a dev login (Name + MD5 Password) and/or a device id.
		public string Id;
		public string Name;
		public string Password;
		public string DeviceId, FacebookId, GamecenterId, GoogleplayId;
		public string PlayerName;
		public long CreatedAt, SignInAt, SignOutAt;

		public long Gold, Gems, Level = 1, Xp, Energy, ShopLevel, TutorialInvest, BlueprintFragments;
		public bool BoughtGems;
		public long DailyGems, DailyGemsAt, CanJoinCityAt, BannedUntil, ChatBannedUntil;
		public long DailyGemsLastAt;   // the last daily gems grant (Handlers/Gems.cs)
		public double[] QualityLuck = new double[6];   // per quality, the chances summed since it last came (Handlers/Crafting.cs)
		public string Vote;
		public List<string> Invitations = new List<string>();
		public FlagWords Flags = new FlagWords();
		public FlagWords Tutorials = new FlagWords();
		public Dictionary<string, object> Settings = new Dictionary<string, object>();
		public Dictionary<string, List<string>> PushTokens = new Dictionary<string, List<string>>();

		public List<Item> Inventory = new List<Item>();
		public Slot ModuleUpgrade = new Slot { Index = -1 };
		public List<Slot> Slots = new List<Slot>();
		public List<Hero> Customers = new List<Hero>();
		public List<Visitor> Visitors = new List<Visitor>();
		public long VisitorsCame;   // customers that came into the shop so far (Handlers/Customers.cs)
		public List<Resource> Resources = new List<Resource>();
		public List<Module> Modules = new List<Module>();
		public List<Worker> Workers = new List<Worker>();
		public List<Employee> Employees = new List<Employee>();
		public List<Quest> Quests = new List<Quest>();
		public List<Trade> Trades = new List<Trade>();
		public List<AdventureStatus> Adventures = new List<AdventureStatus>();
		public List<Achievement> Achievements = new List<Achievement>();
		public Roulette Roulette = new Roulette();
		public Shopkeeper Shopkeeper = new Shopkeeper();
		public Dictionary<string, long> AchStats = new Dictionary<string, long>();
		public Dictionary<string, long> AchStatsSent = new Dictionary<string, long>();   // the totals last sent (Handlers/Neighbours.cs)
		public long PlayedAt;   // the last play time tick, ms (Handlers/Neighbours.cs)
		public TempPower ExpandInventory = new TempPower();
		public DailyGoal Daily = new DailyGoal();
		public string CityId;
		public Dictionary<string, long> CityInvestments = new Dictionary<string, long>();   // gold invested per improvement family, carried from city to city (State/City.cs)

		public long LastId;   // for NewId

		/// <summary>A new id, unique within this player (module ids...).</summary>
		public string NewId(string prefix) { return prefix + (++LastId).ToString(CultureInfo.InvariantCulture); }

		/// <summary>Gold earned (sales, loot, prizes): it counts toward the "gold" achievements too (Handlers/Neighbours.cs).</summary>
		public void EarnGold(long amount)
		{
			Gold += amount;
			AchStats["gold"] = AchStats.GetValueOrDefault("gold") + amount;
		}

		public Item FindItem(string uid) { return Inventory.FirstOrDefault(x => x.Uid == uid); }
		public Module FindModule(string id) { return Modules.FirstOrDefault(x => x.Id == id); }
		public Resource FindResource(string uid) { return Resources.FirstOrDefault(x => x.Uid == uid); }
		public Worker FindWorker(string uid) { return Workers.FirstOrDefault(x => x.Uid == uid); }
		public Hero FindHero(string uid) { return Customers.FirstOrDefault(x => x.Uid == uid); }

		/// <summary>The inventory entry of an item uid, added (empty) when missing.</summary>
		public Item GetItem(string uid)
		{
			Item item = FindItem(uid);
			if (item == null)
			{
				var data = Server.Data.Record("items", uid);
				item = new Item { Uid = uid, Price = data.L("price") };
				Inventory.Add(item);
			}
			return item;
		}

		/// <summary>
		/// The user object of SignInEvent (and of UpdateVisitingUser): every key of the client's
		/// User with the JSON type its field takes (User.UpdateFrom assigns them without converting).
		/// Nested objects are always objects, never null (UpdateFrom(null) throws in the client).
		/// </summary>
		public Dictionary<string, object> ToClient(long now)
		{
			return new Dictionary<string, object>
			{
				{ "id", Id }, { "name", Name }, { "playername", PlayerName },
				{ "facebookId", FacebookId }, { "deviceId", DeviceId }, { "gamecenterId", GamecenterId }, { "googleplayId", GoogleplayId },
				{ "secondsSinceCreation", Clock.SecondsIn(CreatedAt, now) },
				{ "gold", Gold }, { "gems", Gems }, { "level", Level }, { "xp", Xp }, { "tutInv", TutorialInvest }, { "sLevel", ShopLevel },
				{ "bGems", BoughtGems }, { "modifier", Modifier.Compute(this) },
				{ "inventory", Inventory.Select(x => (object)x.ToClient()).ToList() },
				{ "mUpgrade", ModuleUpgrade.ToClient(now) },
				{ "slots", Slots.Select(x => (object)x.ToClient(now)).ToList() },
				{ "customers", Customers.Select(x => (object)x.ToClient(now)).ToList() },
				{ "visitors", Visitors.Select(x => (object)x.ToClient()).ToList() },
				{ "resources", Resources.Select(x => (object)x.ToClient(now)).ToList() },
				{ "modules", Modules.Select(x => (object)x.ToClient()).ToList() },
				{ "workers", Workers.Select(x => (object)x.ToClient()).ToList() },
				{ "employees", Employees.Select(x => (object)x.ToClient(now)).ToList() },
				{ "quests", Quests.Select(x => (object)x.ToClient(now)).ToList() },
				{ "trades", Trades.Select(x => (object)x.ToClient(now)).ToList() },
				{ "advStatuses", Adventures.Select(x => (object)x.ToClient()).ToList() },
				{ "achievements", Achievements.Select(x => (object)x.ToClient()).ToList() },
				// promotions come from the promotions file the client downloads; tavernPatrons is left
				// out (the client's TavernPatron has no parameterless constructor).
				{ "promotions", new List<object>() },
				{ "roulette", Roulette.ToClient(now) },
				{ "flags", Flags.ToClient() },
				{ "tutorials", Tutorials.ToClient() },
				{ "settings", SettingsToClient() },
				{ "shopkeeper", Shopkeeper.ToClient() },
				{ "achStats", AchStatsToClient() },
				{ "tempPwrs", new Dictionary<string, object> { { "expandInv", ExpandInventory.ToClient(now) } } },
				{ "daily", Daily.ToClient(now) },
				{ "bpf", BlueprintFragments }, { "energy", Energy }, { "vote", Vote },
				{ "invitations", Invitations.Cast<object>().ToList() },
				{ "dGems", DailyGems }, { "dGemsCompletedIn", Clock.SecondsIn(DailyGemsAt, now) },
				{ "canJoinCityIn", Clock.SecondsIn(CanJoinCityAt, now) },
				{ "banned", Clock.SecondsIn(BannedUntil, now) }, { "cBanned", Clock.SecondsIn(ChatBannedUntil, now) },
			};
		}

		// The client's Settings: plain bool fields and two Field<float> volumes.
		static readonly string[] BoolSettings = { "hide_uncraftable", "multicraft", "city_notifications", "world_notifications", "refill_energy_prompt",
			"craft_push_notifications", "quest_push_notifications", "trade_push_notifications", "module_upgrade_push_notifications" };
		static readonly string[] FloatSettings = { "music_volume", "sound_volume" };

		/// <summary>Stores a SaveSetting value with the type the client's field has (bools as bool, volumes as double).</summary>
		public void SetSetting(string name, object value)
		{
			if (BoolSettings.Contains(name)) Settings[name] = Json.Bool(value);
			else if (FloatSettings.Contains(name)) Settings[name] = Json.Double(value);
			else Settings[name] = value;
		}

		Dictionary<string, object> SettingsToClient()
		{
			var d = new Dictionary<string, object>(Settings);
			foreach (string name in BoolSettings) d[name] = Json.Bool(Settings.GetValueOrDefault(name));
			foreach (string name in FloatSettings) d[name] = Json.Double(Settings.GetValueOrDefault(name));
			return d;
		}

		/// <summary>achStats: one total per achievement family of the static data.</summary>
		public Dictionary<string, object> AchStatsToClient()
		{
			var d = new Dictionary<string, object>();
			foreach (var a in Server.Data.Records("achievements"))
			{
				string family = a.S("family");
				if (!string.IsNullOrEmpty(family)) d[family] = AchStats.GetValueOrDefault(family);
			}
			foreach (var kv in AchStats) d[kv.Key] = kv.Value;
			return d;
		}

		/// <summary>The player as a city member (CityMember keys).</summary>
		public Dictionary<string, object> ToCityMember()
		{
			return new Dictionary<string, object>
			{
				{ "name", Name }, { "playername", PlayerName }, { "id", Id },
				{ "signin", Clock.Text(SignInAt) }, { "signout", Clock.Text(SignOutAt) },
				{ "level", Level }, { "xp", Xp }, { "vote", Vote }, { "shopkeeper", Shopkeeper.ToClient() }, { "achStats", AchStatsToClient() },
			};
		}
	}
}
