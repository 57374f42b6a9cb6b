/*
 * Copies a CustomMesh's vertices and UVs into this object's CanvasRenderer as a fan of quads
 * around a center vertex, scaled by the rect height. The renderer is cleared when the component is
 * disabled. ExecuteInEditMode makes this run in the editor as well.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;

namespace Bellanor
{
	[ExecuteInEditMode]
	public class UseCustomMeshButton : MonoBehaviour 
	{
		public CustomMesh customMesh;
		void Start () 
		{
			var canvasRenderer = GetComponent<CanvasRenderer>();
			if(canvasRenderer == null || customMesh == null)
			{
				return;
			}

			List<UIVertex> stream = new List<UIVertex>();
			// The last vertex is the shared center and the rest come in pairs around it, hence the
			// assert on an odd count.
			int lastIndex = customMesh.vertices.Length -1;
			UIVertex lastVertex = new UIVertex();
			lastVertex.position = customMesh.vertices[lastIndex];
			lastVertex.uv0 = customMesh.uvs[lastIndex];

			float height = (transform as RectTransform).rect.height;
			transform.localScale = customMesh.transform.localScale / 770;

			UIVertex[] vertexes = new UIVertex[customMesh.vertices.Length];

			Debug.Assert((customMesh.vertices.Length - 1) % 2 == 0);

			for(int i = 0; i < customMesh.vertices.Length; ++i)
			{
				vertexes[i] = new UIVertex();
				vertexes[i].position = customMesh.vertices[i] * height;
				vertexes[i].uv0 = customMesh.uvs[i];
			}


			int realVertexCount = (customMesh.vertices.Length - 1) / 2;
			// Each pair emits four vertices: the next pair's first vertex, the center, then the
			// pair itself. With 5 vertices (lastIndex 4), pair 0 gives v2, center, v0, v1, and
			// pair 1 wraps to give v0, center, v2, v3.
			for(int i = 0; i < realVertexCount; ++i)
			{
				int index = i * 2;
				if(index + 2 == lastIndex)
				{
					stream.Add (vertexes[0]);
				}
				else
				{
					stream.Add (vertexes[index + 2]);
				}
				stream.Add (lastVertex);
				stream.Add (vertexes[index]);
				stream.Add (vertexes[index + 1]);

			}
			canvasRenderer.Clear();
			canvasRenderer.SetVertices(stream);
			canvasRenderer.SetMaterial(customMesh.material, null);
		
			
		}

		void OnEnable() 
		{
			// Rebuilds the mesh on every enable, because OnDisable clears it.
			Start();
		}

		void OnDisable() 
		{
			var canvasRenderer = GetComponent<CanvasRenderer>();
			if(canvasRenderer == null)
			{
				return;
			}
			canvasRenderer.Clear();
		}
	}
}
