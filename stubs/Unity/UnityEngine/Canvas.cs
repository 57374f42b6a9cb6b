// Stand-in for UnityEngine.Canvas, CanvasRenderer, UIVertex, ICanvasRaycastFilter and TextAnchor.
// The canvas draws nothing; the canvas renderer keeps what it is given.
using System.Collections.Generic;

namespace UnityEngine
{
	public enum TextAnchor
	{
		UpperLeft = 0,
		UpperCenter = 1,
		UpperRight = 2,
		MiddleLeft = 3,
		MiddleCenter = 4,
		MiddleRight = 5,
		LowerLeft = 6,
		LowerCenter = 7,
		LowerRight = 8
	}

	public interface ICanvasRaycastFilter
	{
		bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera);
	}

	public struct UIVertex
	{
		public Vector3 position;
		public Vector3 normal;
		public Vector2 uv0;
		public Vector2 uv1;
	}

	public class Canvas : Behaviour
	{
		[field: SerializeField] public Camera worldCamera { get; set; }
		[field: SerializeField] public int sortingOrder { get; set; }
	}

	public class CanvasRenderer : Component
	{
		readonly List<UIVertex> _vertices = new List<UIVertex>();

		public Material material { get; private set; }
		public Texture texture { get; private set; }
		public int vertexCount { get { return _vertices.Count; } }

		public void Clear()
		{
			_vertices.Clear();
			material = null;
			texture = null;
		}

		public void SetVertices(List<UIVertex> vertices)
		{
			_vertices.Clear();
			_vertices.AddRange(vertices);
		}

		public void SetMaterial(Material material, Texture texture)
		{
			this.material = material;
			this.texture = texture;
		}
	}
}
