// Stand-in game server, chat area: the channel populations the chat window asks for; the lines themselves go
// through the chat server stand-in (ChatServer.cs).
using static GameServer.Events;

namespace GameServer
{
	public partial class Session
	{
		/// <summary>The secretKey of this session's SignInEvent (set by Authorize): the chat server checks it.</summary>
		public string SecretKey;

		/// <summary>
		/// ChatUpdate (every 10 s while the chat window is open): ChatChannelEvent{type, pop} for the world channel
		/// (0) and the city channel (1), the players connected to the chat server that listen to each.
		/// </summary>
		[Command]
		void ChatUpdate(Command c)
		{
			Emit("ChatChannelEvent", D("type", ChatSession.World, "pop", ChatSession.Population(Player, ChatSession.World)));
			Emit("ChatChannelEvent", D("type", ChatSession.City, "pop", ChatSession.Population(Player, ChatSession.City)));
		}
	}
}
