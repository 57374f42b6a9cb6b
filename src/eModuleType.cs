namespace Bellanor
{
	/// <summary>
	/// Module kind, from ModuleData.type ("object", "floor", "wall", "exterior").
	/// </summary>
	public enum eModuleType
	{
		eInvalid,
		eObject,
		eFloor,
		eWall,
		eFurniture,
		eExterior,
	}
}
