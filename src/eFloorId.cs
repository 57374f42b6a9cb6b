namespace Bellanor
{
	/// <summary>
	/// Floor tile kinds of the shop layout. The order matters:
	/// - Floor: only ids at or after eShop get walls and take indoor modules, so eExterior is
	///   before eShop;
	/// - ViewIsoWorldBase: walls and grass borders go where a tile at or after eGrass meets one
	///   before it, so the indoor floors are before eGrass, and eEntry (never walled) after it;
	/// - FloorType's default floorId (the empty tile type) is eGrass, hence 0.
	/// </summary>
	public enum eFloorId
	{
		eExterior = -6,
		eShop = -5,
		eWorkshop = -4,
		eTavern = -3,
		eBarMan = -2,
		eShopCounter = -1,
		eGrass = 0,
		eEntry = 1,
	}
}
