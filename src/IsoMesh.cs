/*
 * Builds a flat quad that lies along the floor's isometric axes and assigns it to the MeshFilter.
 * Because the component runs in edit mode, the mesh is rebuilt whenever the component is enabled,
 * in the editor or at runtime. UpdateMesh turns the cell counts into UV extents, and GetIsoMesh
 * places the four corners at multiples of the floor's graphic unit vectors.
 */
using UnityEngine;

namespace Bellanor
{
	[RequireComponent(typeof(MeshFilter))]
	[ExecuteInEditMode]
	public class IsoMesh: MonoBehaviour
	{
        public int sizeX;
        public int sizeY;

        public Vector2 uvScale = Vector2.one;
        public Vector2 uvOffset = Vector2.zero;
        public Vector2 meshScale = Vector2.one;

        void OnEnable()
        {
            UpdateMesh();
        }

        public void UpdateMesh()
        {
            // The UV extents are swapped, so u spans sizeY and v spans sizeX. With sizeX 3, sizeY
            // 2 and a uvScale of one, the far corner gets UV (2, 3), which is one UV unit per
            // cell.
            Vector2 uvBounds = new Vector2(sizeY, sizeX);
            GetComponent<MeshFilter>().mesh = GetIsoMesh(sizeX, sizeY, Vector2.Scale(uvBounds, uvScale), meshScale, uvOffset);
        }

        public static Mesh GetIsoMesh(int sizeX, int sizeY, Vector2 uvScale, Vector2 meshScale, Vector2 uvOffset)
        {
            Mesh mesh = new Mesh();

            Vector3[] verts = new Vector3[8];
            Vector2[] uvs = new Vector2[8];
            // Two triangles over corners 0 to 3: (far corner, origin, x end) and (far corner, y
            // end, origin).
            int[] tris = new[] { 0, 1, 2, 0, 3, 1 };

            float localX = meshScale.x * (float)sizeX;
            float localY = meshScale.y * (float)sizeY;
            verts[0] = localX * Floor.xGraphicUnitVector + localY * Floor.yGraphicUnitVector;
            verts[1] = Vector3.zero;
            verts[2] = localX * Floor.xGraphicUnitVector;
            verts[3] = localY * Floor.yGraphicUnitVector;

            // Corner UVs are (1,1) for the far corner, (0,0) for the origin, (0,1) for the x end
            // and (1,0) for the y end, each scaled and then offset.
            uvs[0] = Vector2.Scale(new Vector2(1, 1), uvScale) + uvOffset;
            uvs[1] = Vector2.Scale(new Vector2(0, 0), uvScale) + uvOffset;
            uvs[2] = Vector2.Scale(new Vector2(0, 1), uvScale) + uvOffset;
            uvs[3] = Vector2.Scale(new Vector2(1, 0), uvScale) + uvOffset;

            mesh.vertices = verts;
            mesh.uv = uvs;
            mesh.triangles = tris;

            return mesh;
        }
    }
}
