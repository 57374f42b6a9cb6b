namespace Bellanor
{
	/// <summary>
	/// Ordered: playing music is cut only by music of an equal or higher priority.
	/// </summary>
	public enum eMusicPriority
	{
		low,
		medium,
		high,
	}
}
