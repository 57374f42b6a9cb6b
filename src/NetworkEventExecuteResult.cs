namespace Bellanor
{
	/// <summary>
	/// What INetworkEvent.Execute tells the caller: Stop when the event is done, Continue when a
	/// sequential event wants Execute called again on a later update.
	/// </summary>
	public enum NetworkEventExecuteResult
	{
		Stop,
		Continue,
	}
}
