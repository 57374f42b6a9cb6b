// Stand-in for UnityEngine.Mesh and UnityEngine.MeshFilter: the arrays are kept; nothing is drawn.
namespace UnityEngine
{
	public class Mesh : Object
	{
		public Vector3[] vertices { get; set; } = new Vector3[0];
		public int[] triangles { get; set; } = new int[0];
		public Vector2[] uv { get; set; } = new Vector2[0];
		public Vector3[] normals { get; set; } = new Vector3[0];
		public Bounds bounds { get; set; }

		public void Clear()
		{
			vertices = new Vector3[0];
			triangles = new int[0];
			uv = new Vector2[0];
			normals = new Vector3[0];
		}

		public void RecalculateBounds()
		{
			if (vertices.Length == 0) { bounds = new Bounds(); return; }
			Bounds b = new Bounds(vertices[0], Vector3.zero);
			foreach (Vector3 v in vertices) b.Encapsulate(v);
			bounds = b;
		}
	}

	public class MeshFilter : Component
	{
		[SerializeField] Mesh _mesh;

		public Mesh sharedMesh { get { return _mesh; } set { _mesh = value; } }

		/// <summary>The filter's mesh, made empty on first use as Unity does.</summary>
		public Mesh mesh
		{
			get { if (_mesh == null) _mesh = new Mesh(); return _mesh; }
			set { _mesh = value; }
		}
	}
}
