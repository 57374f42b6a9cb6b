/*
 * Describes a named rectangle on the city map with a flag for whether it is shown. It is read from
 * a binary stream in which any nonzero byte means shown.
 */
using System.IO;

namespace Bellanor
{
	public class ImprovementCityData
	{
		public string name;
		public bool show;
		public int x;
		public int y;
		public int w;
		public int h;

		public void DeSerialize(BinaryReader reader)
		{
			name = reader.ReadString();
			show = reader.ReadByte() != 0;
			x = reader.ReadInt16();
			y = reader.ReadInt16();
			w = reader.ReadInt16();
			h = reader.ReadInt16();
		}
	}
}
