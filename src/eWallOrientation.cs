namespace Bellanor
{
	/// <summary>
	/// Wall side of a floor tile or module. Floor.GetWallOrientation answers eNoWall when no wall
	/// is found and its caller (GameModule) tests eNone for that case: one value, also the default
	/// of a tile that is not a wall.
	/// </summary>
	public enum eWallOrientation
	{
		eNone,
		eX,
		eY,
		eCorner,
		eNoWall = eNone,
	}
}
