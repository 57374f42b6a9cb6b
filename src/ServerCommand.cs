using UnityEngine;
using System.Collections.Generic;

namespace Bellanor
{
	public class ServerCommand
	{
		public event System.Action onServerResponseEvent; // excecutes after ServerResponseRecieved

		public bool isInCall
		{
			get
			{
				return _isInCall;
			}
		}
		
		/// <summary>
		/// Set only while onServerResponseEvent runs and null otherwise, so read it inside that
		/// handler.
		/// </summary>
		public List<INetworkEvent> respondEvents
		{
			get;
			private set;
		}

		private bool _isInCall = false;
		protected int _ackId = Game.webSocketInvalidId;

		public ServerCommand()
		{
		}

		/// <summary>
		///  return call id. returns -1 if was already in a call.
		/// </summary>
		public int Send(params object[] data)
		{
			// One call at a time; a second Send while waiting returns -1 and sends nothing.
			if(!_isInCall){
				_isInCall = true;
				_ackId = Game.instance.ServerSend(data);
				// When ServerSend returns -1 no handler is attached and isInCall is cleared so
				// a later Send can try again.
				if(_ackId != Game.webSocketInvalidId)Game.instance.onWebSocketAcknowledged += OnServerResponse;
				else _isInCall = false;
				return _ackId;
			} else {
				return Game.webSocketInvalidId;
			}
		}

		private void OnServerResponse (int ackId, List<INetworkEvent> respondEvents)
		{
			// Every acknowledgement reaches this handler; only the matching ack id completes the
			// call.
			if(_ackId == ackId)
			{
				_isInCall = false;
				Game.instance.onWebSocketAcknowledged -= OnServerResponse;
				this.respondEvents = respondEvents;
				Utils.Fire(onServerResponseEvent);
				this.respondEvents = null;
			}
		}

		/// <summary>
		/// Returns the first response event of type T, or null if none matches.
		/// </summary>
		public T GetResponseEvent<T>() where T : NetworkEvent
		{
			foreach (var evt in respondEvents)
			{
				T re = evt	as T;
				if (re != null)
				{
					return re;
				}
			}
			return null;
		}
	}
}
