/*
 * Builds one vertical wall quad on the sibling MeshFilter, isoWidth units along the floor's y
 * graphic direction and height units tall. Its UVs are scaled by uvScale and shifted by uvOffset.
 * The quad is rebuilt on enable and whenever UpdateMesh is called.
 */
using UnityEngine;

namespace Bellanor
{
	[RequireComponent (typeof(MeshFilter))]
	[ExecuteInEditMode]
	public class WallMesh : MonoBehaviour
	{
		public float height = 5.0f;
		public int isoWidth = 1;

		public Vector2 uvScale = Vector2.one;
		public Vector2 uvOffset = Vector2.zero;
	
		private void OnEnable()
		{
			UpdateMesh ();
		}

		public void UpdateMesh()
		{
			// A new Mesh is made on each call rather than editing the previous one.
			Mesh mesh = new Mesh();

			Vector3[] verts = new Vector3[8];
			Vector2[] uvs = new Vector2[8];
			
			// Two triangles, (0,1,2) and (0,3,1), over the corners set below: far-top,
			// near-bottom, near-top, far-bottom.
			int[] tris = {0,1,2,0,3,1};
			
			verts[0] = isoWidth * Floor.yGraphicUnitVector + new Vector3(0, height, 0);
			verts[1] = Vector3.zero;
			verts[2] = new Vector3(0, height, 0);
			verts[3] = isoWidth * Floor.yGraphicUnitVector;
			
			// Base UVs (1,1), (0,0), (0,1), (1,0) are scaled and then offset; e.g. uvScale (2,1)
			// puts the far corners at u = 2.
			uvs[0] = Vector2.Scale (new Vector2(1,1), uvScale) + uvOffset;
			uvs[1] = Vector2.Scale (new Vector2(0,0), uvScale) + uvOffset;
			uvs[2] = Vector2.Scale (new Vector2(0,1), uvScale) + uvOffset;
			uvs[3] = Vector2.Scale (new Vector2(1,0), uvScale) + uvOffset;
			
			mesh.vertices = verts;
			mesh.uv = uvs;
			mesh.triangles = tris;
			
			GetComponent<MeshFilter> ().mesh = mesh; 
		}
	}
}
