using System;
using UnityEngine;

namespace Bellanor
{
	public static class CMath
	{
		/// <summary>
		/// Clamps `value` into [min, max] in place.
		/// </summary>
		public static void LimitRange<T>(T min, ref T value, T max) where T : IComparable<T>
		{
			if (value.CompareTo(min) < 0)
				value = min;
			else if (value.CompareTo(max) > 0)
				value = max;
		}

		/// <summary>
		/// Barycentric coordinates of p in the triangle (a, b, c): p = u*a + v*b + w*c, with
		/// u + v + w = 1. Only the parts of p in the triangle's plane count.
		/// </summary>
		public static void Barycentric(Vector3 p, Vector3 a, Vector3 b, Vector3 c, out float u, out float v, out float w)
		{
			Vector3 v0 = b - a, v1 = c - a, v2 = p - a;
			float d00 = Dot(v0, v0);
			float d01 = Dot(v0, v1);
			float d11 = Dot(v1, v1);
			float d20 = Dot(v2, v0);
			float d21 = Dot(v2, v1);
			float denom = d00 * d11 - d01 * d01;
			v = (d11 * d20 - d01 * d21) / denom;
			w = (d00 * d21 - d01 * d20) / denom;
			u = 1.0f - v - w;
		}

		static float Dot(Vector3 a, Vector3 b)
		{
			return a.x * b.x + a.y * b.y + a.z * b.z;
		}
	}
}
