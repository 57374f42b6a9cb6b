// Stand-in game server: the websocket plumbing, on .NET's own HttpListener: one Connection per client,
// whose frames are handled one at a time, in the order they come.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GameServer
{
	/// <summary>A client's websocket: OnOpen, then OnMessage for each text frame (null for a binary one), then OnClose.</summary>
	public abstract class Connection
	{
		static int _nextId;

		readonly SemaphoreSlim _sending = new SemaphoreSlim(1, 1);
		WebSocket _socket;

		public string ID { get; } = Interlocked.Increment(ref _nextId).ToString();

		/// <summary>The query string of the address the client connected to.</summary>
		public NameValueCollection Query { get; private set; }

		public bool IsOpen { get { return _socket.State == WebSocketState.Open; } }

		protected virtual void OnOpen() { }
		protected virtual void OnMessage(string text) { }
		protected virtual void OnClose(ushort code) { }

		public void Send(string text)
		{
			_sending.Wait();
			try
			{
				if (IsOpen) _socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
			}
			catch (AggregateException e) { Server.Log("connection {0}: send failed: {1}", ID, e.InnerException?.Message); }
			finally { _sending.Release(); }
		}

		/// <summary>Closes the connection with a code the client reads (e.g. 4002, signed in elsewhere).</summary>
		public void Close(ushort code, string reason)
		{
			Task.Run(() => CloseOutput((WebSocketCloseStatus)code, reason));
		}

		/// <summary>Sends the close frame, between other frames: to close, or to answer the client's close.</summary>
		async Task CloseOutput(WebSocketCloseStatus status, string reason)
		{
			await _sending.WaitAsync();
			try { if (_socket.State is WebSocketState.Open or WebSocketState.CloseReceived) await _socket.CloseOutputAsync(status, reason, CancellationToken.None); }
			catch (WebSocketException) { }
			finally { _sending.Release(); }
		}

		internal async Task Run(HttpListenerContext context)
		{
			_socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
			Query = context.Request.QueryString;
			OnOpen();
			var buffer = new byte[1 << 16];
			var message = new MemoryStream();
			try
			{
				while (true)
				{
					var received = await _socket.ReceiveAsync(buffer, CancellationToken.None);
					if (received.MessageType == WebSocketMessageType.Close)
					{
						// The close handshake: the client waits for this answer before it lets go.
						await CloseOutput(_socket.CloseStatus ?? WebSocketCloseStatus.NormalClosure, _socket.CloseStatusDescription);
						break;
					}
					message.Write(buffer, 0, received.Count);
					if (!received.EndOfMessage) continue;
					string text = received.MessageType == WebSocketMessageType.Text ? Encoding.UTF8.GetString(message.ToArray()) : null;
					message.SetLength(0);
					try { OnMessage(text); }
					catch (Exception e) { Server.Log("connection {0}: {1}", ID, e); }
				}
			}
			catch (WebSocketException e) { Server.Log("connection {0}: {1}", ID, e.Message); }
			OnClose((ushort)(_socket.CloseStatus ?? WebSocketCloseStatus.EndpointUnavailable));
			_socket.Dispose();
		}
	}

	/// <summary>Accepts websocket clients on 127.0.0.1 and hands each to a new Connection of its address's path.</summary>
	public static class WebSocketHost
	{
		public static HttpListener Start(int port, Dictionary<string, Func<Connection>> services)
		{
			var listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			listener.Start();
			Task.Run(async () =>
			{
				while (listener.IsListening)
				{
					HttpListenerContext context;
					try { context = await listener.GetContextAsync(); }
					catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException) { break; }
					if (context.Request.IsWebSocketRequest && services.TryGetValue(context.Request.Url.AbsolutePath, out var make))
					{
						_ = Task.Run(() => make().Run(context));
					}
					else
					{
						context.Response.StatusCode = 404;
						context.Response.Close();
					}
				}
			});
			return listener;
		}
	}
}
