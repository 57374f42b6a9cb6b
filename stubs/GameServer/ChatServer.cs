// Stand-in for the game's chat server: a websocket service (path /chat of the game server stand-in) relaying world and city chat lines.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GameServer
{
	/// <summary>
	/// One chat connection: ws://127.0.0.1:PORT/chat?id=PLAYER_ID&amp;key=SECRET_KEY, where the key is the one the
	/// player's game session got with its SignInEvent; a connection naming no signed-in player with that key is
	/// closed (4001). The client sends {targetType, text}; a line accepted goes to every listener of its channel,
	/// the sender included, as {senderId, senderName, targetType, text, time (Unix ms)}: world lines (0) to
	/// every connection, city lines (1) to the connections of the sender's city. Dropped (logged): an empty text,
	/// any other target, a city line from a player in no city or without a name, a line from a chat-banned player.
	/// The speaker's name and city are read from the game server's state when the line comes.
	/// </summary>
	public class ChatSession : Connection
	{
		public const long World = 0, City = 1;

		/// <summary>The open, identified connections (under Server.Lock).</summary>
		static readonly List<ChatSession> Open = new List<ChatSession>();

		string _playerId;

		/// <summary>Players listening to a channel: every player with a chat connection, or those of the player's city (0 outside a city).</summary>
		public static long Population(Player p, long target)
		{
			IEnumerable<Player> listeners = Open.Select(s => Server.Store.ById(s._playerId)).Where(x => x != null).Distinct();
			if (target == City) listeners = p.CityId == null ? Enumerable.Empty<Player>() : listeners.Where(x => x.CityId == p.CityId);
			return listeners.Count();
		}

		protected override void OnOpen()
		{
			lock (Server.Lock)
			{
				string id = Query["id"], key = Query["key"];
				Session game = Server.LiveSession(id);
				if (game == null || string.IsNullOrEmpty(key) || game.SecretKey != key)
				{
					Server.Log("chat {0}: refused, player {1} is not signed in with that key", ID, id);
					Close(4001, "not signed in");
					return;
				}
				_playerId = id;
				Open.Add(this);
				Server.Log("chat {0}: player {1} connected", ID, id);
			}
		}

		protected override void OnClose(ushort code)
		{
			lock (Server.Lock)
			{
				if (Open.Remove(this)) Server.Log("chat {0}: player {1} left ({2})", ID, _playerId, code);
			}
		}

		protected override void OnMessage(string data)
		{
			lock (Server.Lock)
			{
				if (_playerId == null) return;
				Player p = Server.Store.ById(_playerId);
				var line = data != null ? Parse(data) : null;
				string text = Json.Str(line?.GetValueOrDefault("text"))?.Trim();
				long target = line != null && line.ContainsKey("targetType") ? Json.Long(line["targetType"]) : -1;
				string refusal = null;
				if (string.IsNullOrEmpty(text)) refusal = "empty text";
				else if (target != World && target != City) refusal = "no such channel";
				else if (target == City && p.CityId == null) refusal = "not in a city";
				else if (string.IsNullOrEmpty(p.PlayerName)) refusal = "no name";
				else if (p.ChatBannedUntil > Clock.Now) refusal = "chat banned";
				if (refusal != null)
				{
					Server.Log("chat {0}: line from {1} dropped ({2}): {3}", ID, _playerId, refusal, data);
					return;
				}

				string message = Json.Write(new Dictionary<string, object>
				{
					{ "senderId", p.Id }, { "senderName", p.PlayerName }, { "targetType", target }, { "text", text },
					{ "time", Clock.Now },
				});
				var listeners = Open.Where(s => target == World || Server.Store.ById(s._playerId)?.CityId == p.CityId).ToList();
				Server.Log("chat: {0} to {1} listener(s): {2}", target == World ? "world" : "city " + p.CityId, listeners.Count, message);
				foreach (ChatSession s in listeners)
				{
					s.Send(message);
				}
			}
		}

		static Dictionary<string, object> Parse(string text)
		{
			try { return Json.Parse(text) as Dictionary<string, object>; }
			catch (FormatException) { return null; }
		}
	}
}
