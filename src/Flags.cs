/*
 * Packs boolean flags into eight long fields, using 32 bits of each, for indices 0 to 254.
 * HasFlag, SetFlag and UnsetFlag all route through GetField to pick the field, then mask the bit
 * within it.
 */
using UnityEngine;

namespace Bellanor
{
	[NetworkObjectMetaData]
	public class Flags : NetworkObject
	{
		[NetworkObjectAttributeAlias("flag1")]
		public Field<long> Flag1;

		[NetworkObjectAttributeAlias("flag2")]
		public Field<long> Flag2;
		
		[NetworkObjectAttributeAlias("flag3")]
		public Field<long> Flag3;
		
		[NetworkObjectAttributeAlias("flag4")]
		public Field<long> Flag4;
		
		[NetworkObjectAttributeAlias("flag5")]
		public Field<long> Flag5;
		
		[NetworkObjectAttributeAlias("flag6")]
		public Field<long> Flag6;

		[NetworkObjectAttributeAlias("flag7")]
		public Field<long> Flag7;

		[NetworkObjectAttributeAlias("flag8")]
		public Field<long> Flag8;

		/// <summary>
		/// Picks the field by ceil((index + 1) / 32): index 31 gives 32 / 32 = 1, Flag1; index 32
		/// gives ceil(33 / 32) = 2, Flag2. A result outside 1 to 8 returns null.
		/// </summary>
		private Field<long> GetField(int index) {
			long flagNum = (long)Mathf.Ceil((index + 1) / 32.0f);

			switch (flagNum)
			{
				case (1): return Flag1;
				case (2): return Flag2;
				case (3): return Flag3;
				case (4): return Flag4;
				case (5): return Flag5;
				case (6): return Flag6;
				case (7): return Flag7;
				case (8): return Flag8;
			}

			return null;
		}

		public bool HasFlag(int index) {
			Debug.Assert (index >= 0);
			Debug.Assert (index < 255);

			// The % binds before <<, so index 37 yields 1L << 5 = 32, tested in Flag2; only the
			// low 32 bits of each long are used.
			long bitMask = (1L << index % 32);
			long flag = GetField (index).value;

			return (bitMask & flag) == bitMask;
		}

		public void SetFlag(int index, bool set = true) {
			Debug.Assert (index >= 0);
			Debug.Assert (index < 255);

			long bitMask = (1L << index % 32);

			if(set)
				GetField (index).value |= bitMask;
			else
				GetField (index).value &= ~bitMask;
		}

		public void UnsetFlag(int index) {
			this.SetFlag (index, false);
		}
	}
}
