// Stand-in game server, gems area: store receipts (always refused: nothing is sold here), the gem
// fountain's daily gems, and gem packages given by a cheat.
using System;
using System.Collections.Generic;
using static GameServer.Events;

namespace GameServer
{
	public partial class Session
	{
		const long DayMs = 24L * 3600 * 1000;

		/// <summary>The player and day (of the stand-in's clock) this session last looked for daily gems: "id:day".</summary>
		string _dailyGemsKey;

		/// <summary>
		/// VerifyGooglePlayReceipt {json, signature, payload}: a purchase the store says it made. The
		/// stand-in can't check the store's signature, so every receipt is refused and nothing is
		/// granted: VerifyReceiptEvent{completed:false, id, transaction_id, message}, the client shows
		/// the message. id and transaction_id are the receipt's productId and orderId.
		/// </summary>
		[Command]
		void VerifyGooglePlayReceipt(Command c)
		{
			Dictionary<string, object> receipt = null;
			try { receipt = Json.Parse(c.Str("json") ?? "") as Dictionary<string, object>; }
			catch (FormatException) { }
			string id = receipt.S("productId"), order = receipt.S("orderId");

			string message;
			if (string.IsNullOrEmpty(id)) message = "The receipt can't be read: it names no product.";
			else if (Data.Record("gemPackages", id) == null && Data.Record("starterPackages", id) == null) message = "Unknown product: " + id + ".";
			else message = "The purchase of " + id + " can't be verified: this server can't check the store's signature. Nothing was charged or granted.";
			Server.Log("player {0}: Google Play receipt for {1} ({2}) refused", Player.Id, id, order);
			Emit("VerifyReceiptEvent", D("completed", false, "id", id, "transaction_id", order, "message", message));
		}

		/// <summary>VerifyITunesReceipt {receipt}: refused like any receipt, as the stand-in can't ask the store.</summary>
		[Command]
		void VerifyITunesReceipt(Command c)
		{
			string message = string.IsNullOrEmpty(c.Str("receipt"))
				? "The receipt is empty."
				: "The receipt can't be verified: this server can't ask the App Store. Nothing was charged or granted.";
			Server.Log("player {0}: iTunes receipt refused", Player.Id);
			Emit("VerifyReceiptEvent", D("completed", false, "id", null, "transaction_id", null, "message", message));
		}

		/// <summary>
		/// The gem fountain: a player holding daily gems gets one day's share (the fountain package's
		/// gems / days, at most what is left) once a day of the stand-in's clock, pushed right after the
		/// sign-in's answer (so start-up shows it) and when the day changes while signed in:
		/// DailyGemsEvent{gems} (the client takes it off dGems itself) and the new gem total.
		/// </summary>
		[Tick]
		void DailyGems(long now)
		{
			Player p = Player;
			long day = now / DayMs;
			string key = p.Id + ":" + day;
			if (_dailyGemsKey == key) return;
			_dailyGemsKey = key;
			if (p.DailyGems <= 0 || p.DailyGemsLastAt / DayMs == day) return;

			var fountain = Fountain();
			long gems = Math.Min(p.DailyGems, fountain.L("gems") / Math.Max(1, fountain.L("days")));
			p.DailyGems -= gems;
			p.Gems += gems;
			p.DailyGemsLastAt = now;
			Server.Log("player {0}: daily gems {1}, {2} left", p.Id, gems, p.DailyGems);
			Push(Ev("DailyGemsEvent", D("gems", gems)), Gems(p));
		}

		/// <summary>
		/// Gives count of a gem package (for CheatCommand's give(uid,count)); false if uid is none.
		/// A package spread over days (the fountain) adds its gems to the daily gems and its days to
		/// their end, as the client does when it consumes one; any other adds its gems at once.
		/// </summary>
		public bool GiveGemPackage(string uid, long count)
		{
			var package = Data.Record("gemPackages", uid);
			if (package == null || count <= 0) return false;
			Player p = Player;
			long now = Clock.Now;
			if (package.L("days") > 1)
			{
				p.DailyGems += package.L("gems") * count;
				p.DailyGemsAt = Math.Max(p.DailyGemsAt, now) + package.L("days") * count * DayMs;
				Emit("UpdateUserEvent", D("dGems", p.DailyGems, "dGemsCompletedIn", Clock.SecondsIn(p.DailyGemsAt, now)));
			}
			else
			{
				p.Gems += package.L("gems") * count;
				Emit(Gems(p));
			}
			return true;
		}

		/// <summary>The gem package spread over days (offer0 in the static data).</summary>
		Dictionary<string, object> Fountain()
		{
			foreach (var package in Data.Records("gemPackages"))
				if (package.L("days") > 1) return package;
			return null;
		}
	}
}
