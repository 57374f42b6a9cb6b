/*
 * Turns the sibling PolygonCollider2D's outline into a triangle fan around the outline's average
 * point and stores it in a CustomMesh. Create puts it on a newly made child object, and
 * UpdateTargetMesh rewrites the existing meshToUpdateTarget. Both paths go through CreateVertices,
 * which recenters the vertices on that average point and returns it so the caller can place the
 * mesh object there.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Bellanor
{
	public class CreateMesh : MonoBehaviour
	{
		/// <summary>
		/// Last computed vertex array; the same array is assigned to the CustomMesh.
		/// </summary>
		public Vector3[] verts;
		public CustomMesh meshToUpdateTarget;
		
		
		public void Create()
		{
			PolygonCollider2D poly2d = GetComponent<PolygonCollider2D>();
			if (poly2d == null)
				return;
		
			GameObject newMesh = new GameObject();
			CustomMesh meshScript = (CustomMesh)newMesh.AddComponent(typeof(CustomMesh));
			// Vertices are filled in before the MeshFilter is added, but UpdateMesh, which reads
			// the MeshFilter, runs only after it exists.
			Vector3 startPos = CreateVertices(meshScript, poly2d);
			meshScript.material = renderer.sharedMaterial;
			meshScript.gameObject.AddComponent<MeshRenderer>();
			meshScript.gameObject.AddComponent<MeshFilter>();
			meshScript.UpdateMesh();

			newMesh.transform.parent = this.transform;
			// Placing the child at the returned center undoes the recentering, so the mesh lines
			// up with the collider outline.
			newMesh.transform.localPosition = startPos;
			newMesh.transform.localScale = Vector3.one;
		}
		
		public void UpdateTargetMesh()
		{
			if (meshToUpdateTarget) {
				PolygonCollider2D poly2d = GetComponent<PolygonCollider2D>();
				if (poly2d == null)
					return;

				Vector3 startPos = CreateVertices (meshToUpdateTarget, poly2d);
				meshToUpdateTarget.UpdateMesh ();
				meshToUpdateTarget.transform.localPosition = startPos;
			}
		}
	
		private Vector3 CreateVertices(CustomMesh mesh, PolygonCollider2D poly)
		{
			Vector2[] points = poly.points;
			// One extra slot holds the center point as the fan's hub vertex.
			this.verts = new Vector3[points.Length+1];

			Vector3 startPos = new Vector3();
			
			int pointCount = 0;
			
			foreach (Vector2 p in points) {
				this.verts[pointCount++] = new Vector3(p.x, p.y);
				startPos += this.verts[pointCount-1];
			}
			
			startPos /= points.Length;
			
			int numOfPoints = points.Length;
			int arraySize = numOfPoints+1;

			this.verts[numOfPoints] = startPos;
			
			List <int> tris = new List <int>();
			// Fan triangles are (hub, i, i+1), and the three adds after the loop close the loop;
			// for 4 points: (4,0,1), (4,1,2), (4,2,3), (4,3,0).
			for(int i=0; i < numOfPoints - 1; i++) {
				tris.Add(numOfPoints);
				tris.Add (i);
				tris.Add (i+1);
			}
			tris.Add (numOfPoints);
			tris.Add(numOfPoints-1);
			tris.Add (0);
			
			// UVs are the collider coordinates shifted by 0.5 and taken before recentering, so a
			// point at (-0.5,-0.5) gets UV (0,0) and (0.5,0.5) gets (1,1).
			Vector2 size = new Vector2(0.5f,0.5f);
			Vector2[] uvs = new Vector2[arraySize];
			for (int i=0; i<arraySize; i++) {
				uvs[i] = (Vector2)this.verts[i];
				uvs[i] += size;
				//make sure the vertices always stay in the middle of the mesh
				this.verts[i] -= startPos;
			}
			
			mesh.vertices = this.verts;
			mesh.tris = tris.ToArray ();
			mesh.uvs = uvs;
			
			return startPos;
		}

	}
}
