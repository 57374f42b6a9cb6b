// Stand-in game server, city area: finding, creating and joining a city, invitations, investments in its
// buildings and their boosts, top investors, the mayor's election, kicks and the minimum level.
using System;
using System.Collections.Generic;
using System.Linq;
using static GameServer.Events;

namespace GameServer
{
	public partial class Session
	{
		/// <summary>
		/// GetCities: GetCitiesEvent{candidates}: the named public cities (minimum level 1 or more) the
		/// player's level admits, with a free place, whose members' mean level lies from the player's
		/// level less findCityLowerRange of it (at most findCityMaximumLowerRangeValue) to the level plus
		/// findCityUpperRange (at least findCityMinimumUpperRangeValue); the closest first, 20 at most,
		/// each a city object with its id as "_id". Not the player's own city.
		/// </summary>
		[Command]
		void GetCities(Command c)
		{
			Player p = Player;
			long now = Clock.Now;
			double lower = p.Level - Math.Min(p.Level * Data.ConstDouble("findCityLowerRange"), Data.ConstLong("findCityMaximumLowerRangeValue"));
			double upper = p.Level + Math.Max(Data.ConstLong("findCityUpperRange"), Data.ConstLong("findCityMinimumUpperRangeValue"));
			var candidates = Server.Store.Cities
				.Where(x => x.Id != p.CityId && !string.IsNullOrEmpty(x.Name) && x.MinLevel > 0 && x.MinLevel <= p.Level)
				.Select(x => (city: x, data: x.ToClient(now)))
				.Where(x => (long)x.data["free"] > 0 && (long)x.data["avg"] >= lower && (long)x.data["avg"] <= upper)
				.OrderBy(x => Math.Abs((long)x.data["avg"] - p.Level)).ThenBy(x => x.city.Name, StringComparer.OrdinalIgnoreCase)
				.Take(20)
				.Select(x => { x.data["_id"] = x.city.Id; return (object)x.data; })
				.ToList();
			Emit("GetCitiesEvent", D("candidates", candidates));
		}

		/// <summary>
		/// CreateCity {cityName}: founds a city of that name (6 to 20 characters once trimmed, no other
		/// city's, ignoring case), public from level 1, the player leaving theirs for it and voting for
		/// themself as its mayor. Answer: UpdateCityEvent, NameCityEvent{message:"success", name},
		/// VoteUpdateEvent and the modifier's changes (the investments are the player's own now); the
		/// city left hears of it. Refused: NameCityEvent{message: "length" or "taken", name}, or
		/// CityActionErrorEvent{error:"city_join_cooldown"} before the cooldown of the last city left ends.
		/// </summary>
		[Command]
		void CreateCity(Command c)
		{
			Player p = Player;
			long now = Clock.Now;
			string name = (c.Str("cityName") ?? "").Trim();
			if (p.CanJoinCityAt > now)
			{
				CityError("CreateCity", "city_join_cooldown");
				return;
			}
			string refusal = name.Length < 6 || name.Length > 20 ? "length"
				: Server.Store.Cities.Any(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)) ? "taken" : null;
			if (refusal != null)
			{
				Server.Log("CreateCity {0} refused: {1}", name, refusal);
				Emit("NameCityEvent", D("message", refusal, "name", name));
				return;
			}
			var city = new CityState { Id = CityState.NewId(), Name = name, MinLevel = 1 };
			Server.Store.Cities.Add(city);
			MoveTo(city, now, () => p.Vote = p.Id);
			Emit("NameCityEvent", D("message", "success", "name", name));
			Server.Log("player {0} founded city {1} ({2})", p.Id, name, city.Id);
		}

		/// <summary>
		/// JoinCity {cityId}: the player leaves their city for that one. Answer: UpdateCityEvent,
		/// VoteUpdateEvent, the modifier's changes; both cities' members hear of it. Refused
		/// (CityActionErrorEvent{error}, see JoinRefusal): a private city, a level below its minimum, a
		/// full city, the cooldown.
		/// </summary>
		[Command]
		void JoinCity(Command c)
		{
			CityState city = CityState.ById(c.Str("cityId"));
			string refusal = JoinRefusal(city, Clock.Now, false);
			if (refusal != null)
			{
				CityError("JoinCity " + c.Str("cityId"), refusal);
				return;
			}
			MoveTo(city, Clock.Now, null);
		}

		/// <summary>
		/// Why the player may not join the city, as CityActionErrorEvent's error (null: they may):
		/// "city_not_found" (or unnamed), "city_already_member", "city_join_cooldown", "city_private"
		/// (minimum level 0: by invitation only), "city_level_too_low", "city_full" (its members fill the
		/// population of its improvements). An invitation passes the level checks.
		/// </summary>
		string JoinRefusal(CityState city, long now, bool invited)
		{
			Player p = Player;
			if (city == null || string.IsNullOrEmpty(city.Name)) return "city_not_found";
			if (city.Id == p.CityId) return "city_already_member";
			if (p.CanJoinCityAt > now) return "city_join_cooldown";
			if (!invited && city.MinLevel == 0) return "city_private";
			if (!invited && p.Level < city.MinLevel) return "city_level_too_low";
			if (city.Members.Count >= city.Capacity()) return "city_full";
			return null;
		}

		/// <summary>The player leaves their city for this one (then does what joined says): the answer's events, and the pushes to both cities' members.</summary>
		void MoveTo(CityState city, long now, Action joined)
		{
			Player p = Player;
			var before = Modifier.Compute(p);
			CityState left = CityState.Of(p);
			city.Add(p, now);
			joined?.Invoke();
			Emit("UpdateCityEvent", city.ToClient(now));
			Emit("VoteUpdateEvent", D("vote", p.Vote));
			EmitModifierChanges(before);
			PushCity(left, now);
			PushCity(city, now);
			Server.Log("player {0} joined city {1}{2}", p.Id, city.Id, left != null ? " from " + left.Id : "");
		}

		/// <summary>
		/// InviteCityMember {memberName} (the name a player is listed under, any case) or {facebookId}:
		/// invites that player into the inviter's named city: they get the invitation "cityId:name:score"
		/// (score: the time, ms), replacing an older one to the same city, and UpdateCityInvitationsEvent
		/// if online. The answer is empty. Refused with CityActionErrorEvent{error}:
		/// "city_invite_invalid_user" (no such player, or oneself), "city_invite_own_member" (already a
		/// member), "city_invite_no_city" (the inviter's city has no name yet).
		/// </summary>
		[Command]
		void InviteCityMember(Command c)
		{
			Player p = Player;
			CityState city = CityState.Of(p);
			Player target = c.Has("facebookId")
				? Server.Store.Players.FirstOrDefault(x => !string.IsNullOrEmpty(x.FacebookId) && x.FacebookId == c.Str("facebookId"))
				: ByListedName(c.Str("memberName"));
			string refusal = target == null || target == p ? "city_invite_invalid_user"
				: city != null && target.CityId == city.Id ? "city_invite_own_member"
				: city == null || string.IsNullOrEmpty(city.Name) ? "city_invite_no_city" : null;
			if (refusal != null)
			{
				CityError("InviteCityMember " + (c.Str("memberName") ?? c.Str("facebookId")), refusal);
				return;
			}
			target.Invitations.RemoveAll(x => x.Split(':')[0] == city.Id);
			target.Invitations.Add(city.Id + ":" + city.Name.Replace(":", "") + ":" + Clock.Now);
			Server.LiveSession(target.Id)?.Push(Invitations(target));
			Server.Log("player {0} invited {1} into city {2}", p.Id, target.Id, city.Id);
		}

		/// <summary>
		/// AcceptCityInvite {cityId, score}: takes the invitation off the player's list and joins its city
		/// (even a private one, or above the player's level). Answer: UpdateCityInvitationsEvent, then as
		/// JoinCity (its refusals but the level ones); an invitation the player doesn't hold:
		/// CityActionErrorEvent{error:"city_invite_invalid"}.
		/// </summary>
		[Command]
		void AcceptCityInvite(Command c)
		{
			Player p = Player;
			string invitation = p.Invitations.FirstOrDefault(x => x.Split(':')[0] == c.Str("cityId") && x.Split(':').Last() == c.Str("score"));
			if (invitation == null)
			{
				CityError("AcceptCityInvite " + c.Str("cityId"), "city_invite_invalid");
				return;
			}
			p.Invitations.Remove(invitation);
			Emit(Invitations(p));
			CityState city = CityState.ById(c.Str("cityId"));
			string refusal = JoinRefusal(city, Clock.Now, true);
			if (refusal != null)
			{
				CityError("AcceptCityInvite " + c.Str("cityId"), refusal);
				return;
			}
			MoveTo(city, Clock.Now, null);
		}

		/// <summary>RefuseInvitation {score}: the invitation of that score leaves the list. Answer: UpdateCityInvitationsEvent.</summary>
		[Command]
		void RefuseInvitation(Command c)
		{
			Player.Invitations.RemoveAll(x => x.Split(':').Last() == c.Str("score"));
			Emit(Invitations(Player));
		}

		static Dictionary<string, object> Invitations(Player p)
		{
			return Ev("UpdateCityInvitationsEvent", D("invitations", p.Invitations.Cast<object>().ToList()));
		}

		/// <summary>
		/// CityInvestment {improvement, amount, useGems, gemsPrediction}: invests amount gold in the family of
		/// an improvement the city may build next (not built, the level below built, its parent built), or
		/// of the family's highest level built when no level follows it (as the building's window offers);
		/// paid in gold, or in gems: the invest curve's price of the amount, rounded up, which must be the
		/// gemsPrediction. The amount counts as the player's (their CityInvestments, their "investor"
		/// total) and so as their city's; the levels it reaches are built (Modifier). The building is then
		/// boosted for constants.boostDurationSeconds (its collectives apply to the members' modifiers), and
		/// the investor gets the instant boosts (individuals) of the family's level built before:
		/// QuestTime (type 2) takes val seconds off the running quests, ResourceQuantity (3) stores val of
		/// the resource (up to its storage), PlayerXp (5) val xp, Energy (6) val of the energy capacity.
		/// A player alone gets their own city stored. Answer: CityInvestmentEvent, the gold or gems,
		/// UpdateCityEvent, UpdateModifierEvent, the instant boosts' events; the other members get the city
		/// and their modifier. Refused (empty answer): an unknown or unoffered improvement, an amount
		/// below 1, another gem price, not enough gold or gems.
		/// </summary>
		[Command]
		void CityInvestment(Command c)
		{
			Player p = Player;
			long now = Clock.Now;
			var imp = Data.Record("improvements", c.Str("improvement"));
			long amount = c.Long("amount");
			bool useGems = c.Bool("useGems");
			long gems = useGems ? (long)Math.Ceiling(Curve("investCurve", amount)) : 0;
			var built = Modifier.BuiltImprovements(CityState.InvestmentsOf(p));
			string family = imp.S("family");
			var current = built.Where(x => x.S("family") == family).OrderByDescending(x => x.L("level")).FirstOrDefault();
			bool offered = imp != null && (IsNextImprovement(imp, built)
				|| current?.S("uid") == imp.S("uid") && !Data.Records("improvements").Any(x => x.S("family") == family && IsNextImprovement(x, built)));
			string refusal = !offered ? "not offered" : amount < 1 ? "amount below 1"
				: useGems && c.Long("gemsPrediction") != gems ? "the price is " + gems + " gems"
				: useGems ? (p.Gems < gems ? "not enough gems" : null) : p.Gold < amount ? "not enough gold" : null;
			if (refusal != null)
			{
				Server.Log("CityInvestment {0} {1}{2} refused: {3}", amount, c.Str("improvement"), useGems ? " with gems" : "", refusal);
				return;
			}

			var before = Modifier.Compute(p);
			CityState city = CityState.Ensure(p);
			if (useGems) p.Gems -= gems; else p.Gold -= amount;
			p.CityInvestments[family] = p.CityInvestments.GetValueOrDefault(family) + amount;
			p.AchStats["investor"] = p.AchStats.GetValueOrDefault("investor") + amount;
			city.Boosts[family] = now + Data.ConstLong("boostDurationSeconds") * 1000;
			Emit("CityInvestmentEvent");
			Emit(useGems ? Gems(p) : Gold(p));
			Emit("UpdateCityEvent", city.ToClient(now));
			EmitModifierChanges(before);
			foreach (Dictionary<string, object> boost in (current?.GetValueOrDefault("individuals") as List<object> ?? new List<object>()).Cast<Dictionary<string, object>>())
				InstantBoost(boost, now);
			PushCity(city, now);
			Server.Log("player {0} invested {1} gold{2} in {3}: {4} in all", p.Id, amount, useGems ? " (" + gems + " gems)" : "", family, city.Investments.GetValueOrDefault(family));
		}

		/// <summary>Whether the city (having built these) may build the improvement next: not built, the level below built, its parent built.</summary>
		bool IsNextImprovement(Dictionary<string, object> imp, List<Dictionary<string, object>> built)
		{
			bool Built(string uid) { return built.Any(x => x.S("uid") == uid); }
			var below = Data.Records("improvements").FirstOrDefault(x => x.S("family") == imp.S("family") && x.L("level") == imp.L("level") - 1);
			return !Built(imp.S("uid")) && (below == null || Built(below.S("uid"))) && (string.IsNullOrEmpty(imp.S("parent")) || Built(imp.S("parent")));
		}

		/// <summary>An instant boost (an improvement's individual) for the investor; see CityInvestment.</summary>
		void InstantBoost(Dictionary<string, object> boost, long now)
		{
			Player p = Player;
			double val = boost.D("val");
			switch (boost.L("type"))
			{
				case 2:
					foreach (Quest q in p.Quests.Where(q => q.Uid != null && q.State == null && q.CompleteAt > now))
					{
						q.CompleteAt = Math.Max(now, q.CompleteAt + (long)(val * 1000));
						Emit("QuestUpdateEvent", q.ToClient(now));
					}
					break;
				case 3:
					Resource r = p.FindResource(boost.S("modifies"));
					if (r == null) break;
					r.Stored = Math.Max(r.Stored, Math.Min(Storage(p, r.Uid), r.Stored + (long)val));
					Emit("ResourceChangeEvent", D("uid", r.Uid, "stored", r.Stored));
					break;
				case 5:
					Emit(Fame.GainXp(p, (long)val).ToArray());
					break;
				case 6:
					long capacity = Json.Long(Modifier.Compute(p)["energy_capacity"]);
					p.Energy = Math.Max(p.Energy, Math.Min(capacity, p.Energy + (long)Math.Round(val * capacity)));
					Emit(Energy(p));
					break;
				default:
					Server.Log("CityInvestment: instant boost of type {0} ({1}) not given", boost.L("type"), boost.S("modifies"));
					break;
			}
		}

		/// <summary>
		/// GetTopInvestors {family}: GetTopInvestors{top: [{id, a}]}: the members (the player alone outside
		/// a city) who invested in that family, the most first, a their amount.
		/// </summary>
		[Command]
		void GetTopInvestors(Command c)
		{
			string family = c.Str("family") ?? "";
			var players = CityState.Of(Player)?.Players ?? new List<Player> { Player };
			var top = players.Where(x => x.CityInvestments.GetValueOrDefault(family) > 0).OrderByDescending(x => x.CityInvestments[family])
				.Select(x => (object)D("id", x.Id, "a", x.CityInvestments[family])).ToList();
			Emit("GetTopInvestors", D("top", top));
		}

		/// <summary>
		/// VoteForMayor {memberId}: the player's vote goes to a member of their city (themself: their vote
		/// back; a player alone gets their own city stored). The mayor is whom most members vote for, ahead
		/// of the next (CityState.MayorId). Answer: VoteUpdateEvent{vote}, UpdateCityMembersEvent{members};
		/// the other members get the members. Refused (empty answer): not a member.
		/// </summary>
		[Command]
		void VoteForMayor(Command c)
		{
			Player p = Player;
			string id = c.Str("memberId");
			CityState city = id == p.Id ? CityState.Ensure(p) : CityState.Of(p);
			if (city == null || !city.Members.Contains(id))
			{
				Server.Log("VoteForMayor {0} refused: not a member of the player's city", id);
				return;
			}
			p.Vote = id;
			var members = Ev("UpdateCityMembersEvent", D("members", city.MembersToClient()));
			Emit(Ev("VoteUpdateEvent", D("vote", id)), members);
			foreach (Player m in city.Players.Where(x => x != p)) Server.LiveSession(m.Id)?.Push(members);
			Server.Log("player {0} votes for {1}: mayor {2}", p.Id, id, city.MayorId());
		}

		/// <summary>
		/// KickCityMember {memberId, memberName}: the mayor puts a member out of the city; they are alone
		/// in a city of their own again, unnamed, with the cooldown before joining another (CityState.Leave),
		/// and their investments leave with them. Answer: UpdateCityEvent and the modifier's changes; the
		/// other members get the city and their modifier, the member put out their own city, vote and
		/// modifier. Refused with CityActionErrorEvent{error}: "city_kick_not_mayor",
		/// "city_kick_invalid_member" (not a member, or oneself).
		/// </summary>
		[Command]
		void KickCityMember(Command c)
		{
			Player p = Player;
			long now = Clock.Now;
			CityState city = CityState.Of(p);
			Player target = Server.Store.ById(c.Str("memberId"));
			string refusal = city == null || city.MayorId() != p.Id ? "city_kick_not_mayor"
				: target == null || target == p || !city.Members.Contains(target.Id) ? "city_kick_invalid_member" : null;
			if (refusal != null)
			{
				CityError("KickCityMember " + c.Str("memberId"), refusal);
				return;
			}
			var before = Modifier.Compute(p);
			CityState.Leave(target, now);
			Emit("UpdateCityEvent", city.ToClient(now));
			EmitModifierChanges(before);
			PushCity(city, now);
			Server.LiveSession(target.Id)?.Push(Ev("UpdateCityEvent", CityState.ToClient(target, now)), Ev("VoteUpdateEvent", D("vote", target.Vote)), FullModifier(target));
			Server.Log("player {0} put {1} out of city {2}", p.Id, target.Id, city.Id);
		}

		/// <summary>
		/// SetCityMinLevel {minLevel}: the mayor sets the level a player needs to join the city, 1 to 40,
		/// or 0 for a private city (joined by invitation only). Answer: UpdateCityEvent{mLvl} (the level
		/// the city has: the one set, or the former one when refused); the other members get it too.
		/// Refused: not the mayor, a level outside 0 to 40.
		/// </summary>
		[Command]
		void SetCityMinLevel(Command c)
		{
			Player p = Player;
			CityState city = CityState.Of(p);
			long level = c.Long("minLevel");
			string refusal = city == null || city.MayorId() != p.Id ? "not the mayor" : level < 0 || level > 40 ? "not from 0 to 40" : null;
			if (refusal != null)
			{
				Server.Log("SetCityMinLevel {0} refused: {1}", level, refusal);
				Emit("UpdateCityEvent", D("mLvl", city?.MinLevel ?? 0L));
				return;
			}
			city.MinLevel = level;
			Emit("UpdateCityEvent", D("mLvl", level));
			foreach (Player m in city.Players.Where(x => x != p)) Server.LiveSession(m.Id)?.Push(Ev("UpdateCityEvent", D("mLvl", level)));
		}

		/// <summary>Once a second: the boosts of the player's city that ended go, and its online members get the city and their modifier.</summary>
		[Tick]
		void CityBoostsTick(long now)
		{
			CityState city = CityState.Of(Player);
			var ended = city?.Boosts.Where(b => b.Value <= now).Select(b => b.Key).ToList();
			if (ended == null || ended.Count == 0) return;
			foreach (string family in ended) city.Boosts.Remove(family);
			foreach (Player m in city.Players)
				Server.LiveSession(m.Id)?.Push(Ev("UpdateCityEvent", D("boost", city.ToClient(now)["boost"])), FullModifier(m));
		}

		/// <summary>Every other online member of the city gets it (UpdateCityEvent), their vote and their modifier.</summary>
		void PushCity(CityState city, long now)
		{
			if (city == null) return;
			foreach (Player m in city.Players.Where(x => x != Player))
				Server.LiveSession(m.Id)?.Push(Ev("UpdateCityEvent", city.ToClient(now)), Ev("VoteUpdateEvent", D("vote", m.Vote)), FullModifier(m));
		}

		void CityError(string what, string error)
		{
			Server.Log("{0} refused: {1}", what, error);
			Emit("CityActionErrorEvent", D("error", error));
		}
	}
}
