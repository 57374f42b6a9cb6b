using System.Collections.Generic;

namespace Bellanor
{
	/// <summary>
	/// A server event: its data is the event's "data" object from the message, and Execute applies
	/// it (see NetworkEvent and SequentialNetworkEvent).
	/// </summary>
	public interface INetworkEvent
	{
		Dictionary<string, object> data { get; set; }

		NetworkEventExecuteResult Execute();
	}
}
