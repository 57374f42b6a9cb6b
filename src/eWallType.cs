namespace Bellanor
{
	/// <summary>
	/// Wall kind of a floor tile; a tile with no wall keeps the default eNone.
	/// </summary>
	public enum eWallType
	{
		eNone,
		eWall,
		eBackWall,
	}
}
