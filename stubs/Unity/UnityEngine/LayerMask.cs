// Stand-in for UnityEngine.LayerMask: layer masks and the built-in layer names.
namespace UnityEngine
{
	public struct LayerMask
	{
		static readonly string[] s_Names = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI" };

		int m_Mask;

		public int value { get { return m_Mask; } set { m_Mask = value; } }

		public static implicit operator int(LayerMask mask) { return mask.m_Mask; }
		public static implicit operator LayerMask(int intVal) { LayerMask m; m.m_Mask = intVal; return m; }

		/// <summary>Index of a built-in layer, or -1 for a name that isn't one.</summary>
		public static int NameToLayer(string layerName)
		{
			return layerName == null ? -1 : System.Array.IndexOf(s_Names, layerName);
		}

		public static string LayerToName(int layer)
		{
			return layer >= 0 && layer < s_Names.Length ? s_Names[layer] ?? "" : "";
		}
	}
}
