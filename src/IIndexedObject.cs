namespace Bellanor
{
	/// <summary>
	/// An element that knows its position in a PriorityQueue's heap; the queue keeps Index current.
	/// </summary>
	public interface IIndexedObject
	{
		int Index { get; set; }
	}
}
