/*
 * Describes a named rectangle on the city map, with position x, y and size w, h. It is built
 * either by the factory method or from a binary stream that stores the four numbers as signed
 * 16-bit values widened to int.
 */
using System.IO;

namespace Bellanor
{
	public class BuildingCityData
	{
		public string name;
		public int x;
		public int y;
		public int w;
		public int h;

		public static BuildingCityData CreateBuildingCityData(string name, int x, int y, int w, int h)
		{
			BuildingCityData bcd = new BuildingCityData();
			bcd.name = name;
			bcd.x = x;
			bcd.y = y;
			bcd.w = w;
			bcd.h = h;
			return bcd;
		}

		public void DeSerialize(BinaryReader reader)
		{
			name = reader.ReadString();
			x = reader.ReadInt16();
			y = reader.ReadInt16();
			w = reader.ReadInt16();
			h = reader.ReadInt16();
		}
	}
}
