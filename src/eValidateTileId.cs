namespace Bellanor
{
	/// <summary>
	/// Result of checking a module placement on a tile.
	/// </summary>
	public enum eValidateTileId
	{
		eInvalid,
		eValid,
		eOutOfBounds,
	}
}
