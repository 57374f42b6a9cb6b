// Stand-in game server, account area: sign-in, linking, settings, push tokens, flags and tutorials.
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
		/// user name, or starts one with that password (MD5 hex as the client sends it) on first use,
		/// and refuses a wrong password. Facebook, Google Play and Kongregate are refused: the
		/// stand-in can't check their tokens. Answer: SignInEvent or SignInErrorEvent.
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
					if (string.IsNullOrEmpty(deviceId)) { refusal = "invalidAccount"; break; }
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
					if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(password)) { refusal = "invalidAccount"; break; }
					p = Server.Store.ByName(user);
					if (p == null)
					{
						p = NewPlayer.Create(now);
						p.Name = user;
						p.Password = password;
						Server.Store.Players.Add(p);
						Server.Log("new player {0} for dev user {1}", p.Id, user);
					}
					else if (p.Password != password)
					{
						p = null;
						refusal = "invalidPassword";
					}
					break;
				default:
					refusal = "authNotSupported";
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
				"secretKey", NewSecret(),
				"serverVersion", c.Str("version") ?? "v0.0.00000"));
		}

		/// <summary>
		/// LinkAccount {authType, + the provider's params}: adds the device id or dev login to the
		/// signed-in player. result "linked"; "alreadyLinked" when it already is this player's;
		/// "linkFailed" when another player holds it (the client then offers to switch to it) or the
		/// provider is refused.
		/// </summary>
		[Command]
		void LinkAccount(Command c)
		{
			Player p = Player;
			string result, error = null;
			switch (c.Str("authType"))
			{
				case "device":
				{
					string id = c.Str("deviceId");
					Player owner = Server.Store.ByDevice(id);
					if (string.IsNullOrEmpty(id)) { result = "linkFailed"; error = "noDeviceId"; }
					else if (owner == p) result = "alreadyLinked";
					else if (owner != null) { result = "linkFailed"; error = "linkedToAnotherAccount"; }
					else { p.DeviceId = id; result = "linked"; }
					break;
				}
				case "dev":
				{
					string user = c.Str("username"), password = c.Str("password");
					Player owner = Server.Store.ByName(user);
					if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(password)) { result = "linkFailed"; error = "noUser"; }
					else if (owner == p) { result = p.Password == password ? "alreadyLinked" : "linkFailed"; if (p.Password != password) error = "invalidPassword"; }
					else if (owner != null) { result = "linkFailed"; error = "linkedToAnotherAccount"; }
					else if (p.Name != null) { result = "linkFailed"; error = "hasAnotherDevUser"; }
					else { p.Name = user; p.Password = password; result = "linked"; }
					break;
				}
				default:
					result = "linkFailed";
					error = "authNotSupported";
					break;
			}
			Emit("LinkAccountResultEvent", LinkIds(p, result, error));
			if (result == "linked" && c.Str("authType") == "dev") Emit("UpdateUserEvent", D("name", p.Name));
		}

		/// <summary>
		/// UnLinkAccount {authType, + the provider's params}: removes the device id or dev login from
		/// the signed-in player (result "unlinked"), unless it isn't this player's ("notLinked") or it
		/// is the player's last way to sign in ("unlinkFailed").
		/// </summary>
		[Command]
		void UnLinkAccount(Command c)
		{
			Player p = Player;
			string result, error = null;
			string authType = c.Str("authType");
			switch (authType)
			{
				case "device":
					if (p.DeviceId == null || p.DeviceId != c.Str("deviceId")) { result = "notLinked"; error = "notLinked"; }
					else if (p.Name == null) { result = "unlinkFailed"; error = "lastLink"; }
					else { p.DeviceId = null; result = "unlinked"; }
					break;
				case "dev":
					if (p.Name == null || p.Name != c.Str("username")) { result = "notLinked"; error = "notLinked"; }
					else if (p.DeviceId == null) { result = "unlinkFailed"; error = "lastLink"; }
					else { p.Name = null; p.Password = null; result = "unlinked"; }
					break;
				default:
					result = "unlinkFailed";
					error = "authNotSupported";
					break;
			}
			Emit("UnLinkAccountResultEvent", LinkIds(p, result, error));
			if (result == "unlinked" && authType == "dev") Emit("UpdateUserEvent", D("name", null));
		}

		/// <summary>The client overwrites its four linked ids with these, whatever the result.</summary>
		static Dictionary<string, object> LinkIds(Player p, string result, string error)
		{
			return D("result", result, "error", error, "facebookId", p.FacebookId, "deviceId", p.DeviceId,
				"gamecenterId", p.GamecenterId, "googleplayId", p.GoogleplayId);
		}

		/// <summary>SaveSetting {name, value}: the client has applied it already; kept (lang too) for the next sign-in.</summary>
		[Command]
		void SaveSetting(Command c)
		{
			string name = c.Str("name");
			if (!string.IsNullOrEmpty(name)) Player.SetSetting(name, c.Get("value"));
		}

		/// <summary>AddPushToken {platform, value}.</summary>
		[Command]
		void AddPushToken(Command c)
		{
			string platform = c.Str("platform") ?? "", token = c.Str("value");
			if (string.IsNullOrEmpty(token)) return;
			if (!Player.PushTokens.TryGetValue(platform, out List<string> tokens)) Player.PushTokens[platform] = tokens = new List<string>();
			if (!tokens.Contains(token)) tokens.Add(token);
		}

		/// <summary>RemovePushToken {platform, value}.</summary>
		[Command]
		void RemovePushToken(Command c)
		{
			if (Player.PushTokens.TryGetValue(c.Str("platform") ?? "", out List<string> tokens)) tokens.Remove(c.Str("value"));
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
