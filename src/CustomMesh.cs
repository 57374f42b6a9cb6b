/*
 * Keeps vertex, UV and triangle arrays plus a material and copies them into the sibling
 * MeshFilter's mesh and renderer on Start and whenever UpdateMesh is called.
 */
using UnityEngine;

namespace Bellanor
{
	[ExecuteInEditMode]
	public class CustomMesh : MonoBehaviour
	{
		public Vector3[] vertices;
		public Vector2[] uvs;
		public int [] tris;
		public Material material;
		
		private void Start()
		{
			this.UpdateMesh();
		}

		public void UpdateMesh()
		{
			MeshFilter mf = this.gameObject.GetComponent<MeshFilter>();
			Mesh mesh = mf.mesh;
			
			// Vertices go in before triangles so the triangle indices refer to vertices the mesh
			// already has.
			mesh.vertices = this.vertices;
			mesh.triangles = this.tris;
			mesh.uv = this.uvs;
		
			//assign material
			this.renderer.sharedMaterial = this.material;
			this.gameObject.transform.parent.gameObject.SetActive(false);
			this.gameObject.transform.parent.gameObject.SetActive(true);
		}

	}
}
