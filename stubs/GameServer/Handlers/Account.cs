// Stand-in game server, account area: sign-in, linking, flags and tutorials.
using System;
using System.Collections.Generic;
using static GameServer.Events;

namespace GameServer
{
	public partial class Session
	{
		/// <summary>
		/// Authorize {authType, version, os, device, platform, + deviceId | username, password}.
		/// "device" finds or starts the player of that device id; "dev" finds the player of that
		/// user name, or starts one named after it with that password (MD5 hex as the client sends it) on first use,
		/// and refuses a wrong password. Facebook, Google Play and Kongregate are refused: the
		/// stand-in can't check their tokens. Answer: SignInEvent or SignInErrorEvent (with the reasons
		/// StateLogin.Login names: invalidAuthType, invalidAuthUser, invalidAuthPassword, errorAccountLocked).
		/// </summary>
		[Command(Anonymous = true)]
		void Authorize(Command c)
		{
			long now = Clock.Now;
			Player p = null;
			string refusal = null;
			switch (c.Str("authType"))
			{
				case "device":
					string deviceId = c.Str("deviceId");
					if (string.IsNullOrEmpty(deviceId)) { refusal = "invalidAuthUser"; break; }
					p = Server.Store.ByDevice(deviceId);
					if (p == null)
					{
						p = NewPlayer.Create(now);
						p.DeviceId = deviceId;
						Server.Store.Players.Add(p);
						Server.Log("new player {0} for device {1}", p.Id, deviceId);
					}
					break;
				case "dev":
					string user = c.Str("username"), password = c.Str("password");
					if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(password)) { refusal = "invalidAuthUser"; break; }
					p = Server.Store.ByName(user);
					if (p == null)
					{
						p = NewPlayer.Create(now);
						p.Name = user;
						p.PlayerName = TaggedName(user);
						p.Password = password;
						Server.Store.Players.Add(p);
						Server.Log("new player {0} for dev user {1}", p.Id, user);
					}
					else if (p.Password != password)
					{
						p = null;
						refusal = "invalidAuthPassword";
					}
					break;
				default:
					refusal = "invalidAuthType";
					break;
			}
			if (p != null && p.BannedUntil > now)
			{
				p = null;
				refusal = "errorAccountLocked";
			}

			if (p == null)
			{
				Emit("SignInErrorEvent", D("reason", refusal, "estimateTime", 0L));
				return;
			}

			Server.Attach(this, p);
			p.SignInAt = now;
			// The client's own version comes back as the server's, so it loads the static data it asked for.
			Emit("SignInEvent", D(
				"user", p.ToClient(now),
				"modifier", Modifier.Compute(p),
				"city", CityState.ToClient(p, now),
				"secretKey", SecretKey = NewSecret(),
				"serverVersion", c.Str("version") ?? "v0.0.00000"));
		}

		/// <summary>
		/// LinkAccount {authType, + the provider's params}: adds this device's id to the signed-in player
		/// (the one linkable provider that signs in here: AuthDev is neither linkable nor listed in the
		/// account tab, Facebook and Google Play refuse). result "linked"; "alreadyLinked" when it is this
		/// player's already; "linkFailed" when another player holds it (the client then offers to restart
		/// in that player's shop).
		/// </summary>
		[Command]
		void LinkAccount(Command c)
		{
			Player p = Player;
			string id = c.Str("deviceId"), result, error = null;
			Player owner = Server.Store.ByDevice(id);
			if (c.Str("authType") != "device") { result = "linkFailed"; error = "authNotSupported"; }
			else if (string.IsNullOrEmpty(id)) { result = "linkFailed"; error = "noDeviceId"; }
			else if (owner == p) result = "alreadyLinked";
			else if (owner != null) { result = "linkFailed"; error = "linkedToAnotherAccount"; }
			else { p.DeviceId = id; result = "linked"; }
			Emit("LinkAccountResultEvent", LinkIds(p, result, error));
		}

		/// <summary>
		/// UnLinkAccount {authType, + the provider's params}: removes the device id from the signed-in
		/// player (result "unlinked"), unless it isn't this player's ("notLinked") or it is the player's
		/// last way to sign in ("unlinkFailed"). The client sends it only while a secure provider
		/// (Facebook, Google Play) is linked and signed in, which never happens here: its account tab
		/// offers to sign out instead.
		/// </summary>
		[Command]
		void UnLinkAccount(Command c)
		{
			Player p = Player;
			string result, error = null;
			if (c.Str("authType") != "device") { result = "unlinkFailed"; error = "authNotSupported"; }
			else if (p.DeviceId == null || p.DeviceId != c.Str("deviceId")) { result = "notLinked"; error = "notLinked"; }
			else if (p.Name == null && p.FacebookId == null && p.GoogleplayId == null && p.GamecenterId == null) { result = "unlinkFailed"; error = "lastLink"; }
			else { p.DeviceId = null; result = "unlinked"; }
			Emit("UnLinkAccountResultEvent", LinkIds(p, result, error));
		}

		/// <summary>The client overwrites its four linked ids with these, whatever the result.</summary>
		static Dictionary<string, object> LinkIds(Player p, string result, string error)
		{
			return D("result", result, "error", error, "facebookId", p.FacebookId, "deviceId", p.DeviceId,
				"gamecenterId", p.GamecenterId, "googleplayId", p.GoogleplayId);
		}

		/// <summary>SetFlag {flag: bit index, value}: the client sets the bit itself (seen heroes, workers...).</summary>
		[Command]
		void SetFlag(Command c)
		{
			Player.Flags.Set(c.Long("flag"), !c.Has("value") || c.Bool("value"));
		}

		/// <summary>SetTutorial {flag: the tutorial's index, value}: the client sets the bit itself.</summary>
		[Command]
		void SetTutorial(Command c)
		{
			Player.Tutorials.Set(c.Long("flag"), !c.Has("value") || c.Bool("value"));
		}

		static string NewSecret()
		{
			var bytes = new byte[16];
			Server.Random.NextBytes(bytes);
			return Convert.ToHexString(bytes).ToLowerInvariant();
		}
	}
}
