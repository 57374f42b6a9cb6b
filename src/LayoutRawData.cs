/*
 * Reads six jagged lists of small integers from a BinaryReader, one after another, each stored the
 * same way. Each list starts with a UInt16 count of rows, and each row starts with its own UInt16
 * count followed by that many single bytes, which are widened to int. The lists are read in the
 * fixed order b, f, t, d, s, e, so the stream must hold them in that order with nothing between
 * them.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Bellanor
{
    public class LayoutRawData
    {
        public List<List<int>> b;
		public List<List<int>> f;
		public List<List<int>> t;
		public List<List<int>> d;
		public List<List<int>> s;
		public List<List<int>> e;
	
        public LayoutRawData()
        {
        }

        public void DeSerialize(BinaryReader reader)
		{
			
	        var __b_m_length = reader.ReadUInt16();
			this.b = new List<List<int>>(__b_m_length);
			// The loop runs to Capacity, which the constructor has just set to the count read from
			// the stream; Count starts at 0, so a loop bounded by Count would read no rows.
			for(int __b_index = 0; __b_index < this.b.Capacity; ++__b_index) {
				// Example: the bytes 02 00, 03 00, 05 07 09, 01 00, 04 give two rows, [5, 7, 9]
				// and [4], and use ten bytes.
				var __b_s_length_0 = reader.ReadUInt16();
				var __b_list_0 = new List<int>(__b_s_length_0);
				for(int __b_list_index_0 = 0; __b_list_index_0 < __b_list_0.Capacity; ++__b_list_index_0) {
					// Each entry is one unsigned byte, so stored values only range from 0 to 255,
					// and a row holds at most 65535 of them.
					var __b_i_0 = reader.ReadByte();
					__b_list_0.Add((int)__b_i_0);
				}
				this.b.Add(__b_list_0);
			}

			
	        // Same format as above; a count of zero yields an empty list, not null.
	        var __f_m_length = reader.ReadUInt16();
			this.f = new List<List<int>>(__f_m_length);
			for(int __f_index = 0; __f_index < this.f.Capacity; ++__f_index) {
				var __f_s_length_0 = reader.ReadUInt16();
				var __f_list_0 = new List<int>(__f_s_length_0);
				for(int __f_list_index_0 = 0; __f_list_index_0 < __f_list_0.Capacity; ++__f_list_index_0) {
					var __f_i_0 = reader.ReadByte();
					__f_list_0.Add((int)__f_i_0);
				}
				this.f.Add(__f_list_0);
			}

			
	        var __t_m_length = reader.ReadUInt16();
			this.t = new List<List<int>>(__t_m_length);
			for(int __t_index = 0; __t_index < this.t.Capacity; ++__t_index) {
				var __t_s_length_0 = reader.ReadUInt16();
				var __t_list_0 = new List<int>(__t_s_length_0);
				for(int __t_list_index_0 = 0; __t_list_index_0 < __t_list_0.Capacity; ++__t_list_index_0) {
					var __t_i_0 = reader.ReadByte();
					__t_list_0.Add((int)__t_i_0);
				}
				this.t.Add(__t_list_0);
			}

			
	        var __d_m_length = reader.ReadUInt16();
			this.d = new List<List<int>>(__d_m_length);
			for(int __d_index = 0; __d_index < this.d.Capacity; ++__d_index) {
				var __d_s_length_0 = reader.ReadUInt16();
				var __d_list_0 = new List<int>(__d_s_length_0);
				for(int __d_list_index_0 = 0; __d_list_index_0 < __d_list_0.Capacity; ++__d_list_index_0) {
					var __d_i_0 = reader.ReadByte();
					__d_list_0.Add((int)__d_i_0);
				}
				this.d.Add(__d_list_0);
			}

			
	        var __s_m_length = reader.ReadUInt16();
			this.s = new List<List<int>>(__s_m_length);
			for(int __s_index = 0; __s_index < this.s.Capacity; ++__s_index) {
				var __s_s_length_0 = reader.ReadUInt16();
				var __s_list_0 = new List<int>(__s_s_length_0);
				for(int __s_list_index_0 = 0; __s_list_index_0 < __s_list_0.Capacity; ++__s_list_index_0) {
					var __s_i_0 = reader.ReadByte();
					__s_list_0.Add((int)__s_i_0);
				}
				this.s.Add(__s_list_0);
			}

			
	        var __e_m_length = reader.ReadUInt16();
			this.e = new List<List<int>>(__e_m_length);
			for(int __e_index = 0; __e_index < this.e.Capacity; ++__e_index) {
				var __e_s_length_0 = reader.ReadUInt16();
				var __e_list_0 = new List<int>(__e_s_length_0);
				for(int __e_list_index_0 = 0; __e_list_index_0 < __e_list_0.Capacity; ++__e_list_index_0) {
					var __e_i_0 = reader.ReadByte();
					__e_list_0.Add((int)__e_i_0);
				}
				this.e.Add(__e_list_0);
			}
		}
    }
}
