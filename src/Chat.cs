using System;
using System.Collections.Generic;
using UnityEngine;

namespace Bellanor
{
    /// <summary>
    /// World and city chat, plus the feed of city notifications. Messages go through the game's
    /// own chat server (address in the cookie Cookie.chatServer) over a SocketManager; without an
    /// address Connect does nothing and the chat stays offline. Wire: the client sends
    /// {targetType, text}; the server sends each line of a channel it listens to, its own
    /// included. Received broadcasts are kept per target and announced through onBroadcast.
    /// Player counts per channel come from the game server's ChatChannelEvent (answer to the
    /// "ChatUpdate" command).
    /// </summary>
    public class Chat : Disposable
    {
        /// <summary>
        /// Sent as a number (Broadcast.targetType); 0 is the world channel.
        /// </summary>
        public enum Target
        {
            World,
            City,
            Notification
        }

        public class Broadcast
        {
            public string senderId;
            /// <summary>
            /// "name#tag" for players.
            /// </summary>
            public string senderName;
            public long targetType;
            public string text;
            /// <summary>
            /// Unix time in milliseconds (Utils.FromUnixTime).
            /// </summary>
            public long time;
            /// <summary>
            /// The CityNotification of a notification broadcast, null for chat lines.
            /// </summary>
            public object data;
        }

        public const int MAX_BROADCASTS = 100;

        public event Action<Broadcast> onBroadcast;
        public event Action<long, long> onChannelPopulationChanged;

        /// <summary>
        /// Players per channel, keyed by (long)Target.
        /// </summary>
        public Dictionary<long, long> channelPopulations = new Dictionary<long, long>();

        /// <summary>
        /// Players invited or reported this session, by player id.
        /// </summary>
        public Dictionary<string, int> invitedPlayers = new Dictionary<string, int>();
        public Dictionary<string, int> reportedPlayers = new Dictionary<string, int>();

        Dictionary<Target, Queue<Broadcast>> _broadcasts = new Dictionary<Target, Queue<Broadcast>>();
        SocketManager _socket;

        public Chat()
        {
            foreach (Target target in Enum.GetValues(typeof(Target)))
            {
                _broadcasts.Add(target, new Queue<Broadcast>());
            }
            // The dispatcher drops this listener when the chat is disposed.
            Game.instance.serverEventDispatcher.AddListener<ChatChannelEvent>(OnChatChannelEvent, NetworkEventDispatcher.Priority.Normal);
        }

        public bool isConnected
        {
            get { return _socket != null && _socket.socketState == SocketManager.SocketState.Connected; }
        }

        /// <summary>
        /// Opens the chat socket once per chat (a new Chat comes with every sign-in); the player shows who
        /// it is with its id and the secret key of its game session, in the address.
        /// </summary>
        public void Connect()
        {
            string address = Game.instance.gameCookie.GetString(Cookie.chatServer, string.Empty);
            if (string.IsNullOrEmpty(address))
            {
                Logger.Log(LogCategory.Net, "Chat: no chat server address, chat stays offline");
                return;
            }

            if (_socket == null)
            {
                User user = Game.instance.user;
                _socket = new SocketManager("Chat", string.Format("{0}?id={1}&key={2}", address, Uri.EscapeDataString(user.Id), Uri.EscapeDataString(user.SecretKey)));
                _socket.OnMessage += OnSocketMessage;
            }
            _socket.Connect();
        }

        public void Disconnect()
        {
            if (_socket != null)
            {
                _socket.Disconnect();
            }
        }

        /// <summary>
        /// Sends a line to a channel; the chat server broadcasts it back to every listener,
        /// this player included. Nothing is sent while offline.
        /// </summary>
        public void SendMessage(string text, Target target)
        {
            if (!isConnected)
            {
                Logger.Log(LogCategory.Net, "Chat: offline, message not sent");
                return;
            }
            _socket.Send("targetType", (long)target, "text", text);
        }

        /// <summary>
        /// Adds a city notification to the notification feed.
        /// </summary>
        public void SendNotification(CityNotification notification)
        {
            AddBroadcast(new Broadcast
            {
                senderName = notification.name,
                targetType = (long)Target.Notification,
                time = notification.score,
                data = notification
            });
        }

        public Queue<Broadcast> GetBroadcasts(Target target)
        {
            return _broadcasts[target];
        }

        void AddBroadcast(Broadcast broadcast)
        {
            Queue<Broadcast> queue;
            if (!_broadcasts.TryGetValue((Target)broadcast.targetType, out queue))
            {
                return;
            }
            queue.Enqueue(broadcast);
            while (queue.Count > MAX_BROADCASTS)
            {
                queue.Dequeue();
            }

            var handler = onBroadcast;
            if (handler != null)
            {
                handler(broadcast);
            }
        }

        /// <summary>
        /// A chat server message is one broadcast: {senderId, senderName, targetType, text, time}.
        /// </summary>
        void OnSocketMessage(object sender, WebSocketSharp.MessageEventArgs e)
        {
            var dict = MiniJSON.Json.Deserialize(e.Data) as Dictionary<string, object>;
            if (dict == null)
            {
                return;
            }
            AddBroadcast(new Broadcast
            {
                senderId = dict.ContainsKey("senderId") ? dict["senderId"] as string : null,
                senderName = dict.ContainsKey("senderName") ? dict["senderName"] as string : null,
                targetType = dict.ContainsKey("targetType") ? Convert.ToInt64(dict["targetType"]) : (long)Target.World,
                text = dict.ContainsKey("text") ? dict["text"] as string : null,
                time = dict.ContainsKey("time") ? Convert.ToInt64(dict["time"]) : 0
            });
        }

        void OnChatChannelEvent(object sender, NetworkEventDispatcher.EventArgs e)
        {
            var evt = e.evt as ChatChannelEvent;
            channelPopulations[evt.type] = evt.pop;

            var handler = onChannelPopulationChanged;
            if (handler != null)
            {
                handler(evt.type, evt.pop);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_socket != null)
                {
                    _socket.OnMessage -= OnSocketMessage;
                    _socket.Dispose();
                    _socket = null;
                }
            }
            base.Dispose(disposing);
        }
    }
}
