// Stand-in for UnityEngine.Random: a seedable generator over System.Random.
namespace UnityEngine
{
	public static class Random
	{
		static System.Random s_Generator = new System.Random();

		public static void InitState(int seed) { s_Generator = new System.Random(seed); }

		/// <summary>A float in [0, 1], both ends included.</summary>
		public static float value { get { return (float)(s_Generator.Next(0, 16777217) / 16777216.0); } }

		/// <summary>A float in [min, max], both ends included.</summary>
		public static float Range(float min, float max) { return min + (max - min) * value; }

		/// <summary>An int in [min, max): max is excluded; min when max &lt;= min.</summary>
		public static int Range(int min, int max) { return max <= min ? min : s_Generator.Next(min, max); }
	}
}
