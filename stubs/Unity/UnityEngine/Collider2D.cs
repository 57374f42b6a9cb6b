// Stand-in for UnityEngine.Collider2D, BoxCollider2D and PolygonCollider2D: shapes in the x/y plane,
// placed at the object's position (scale and rotation are ignored), tested by Physics2D.
using System.Collections.Generic;

namespace UnityEngine
{
	public class Collider2D : Component
	{
		internal static readonly List<Collider2D> s_All = new List<Collider2D>();

		public Collider2D() { s_All.Add(this); }

		[field: SerializeField] public bool enabled { get; set; } = true;
		[field: SerializeField] public bool isTrigger { get; set; }
		[field: SerializeField] public Vector2 offset { get; set; }

		internal Vector3 Origin
		{
			get { Vector3 p = transform != null ? transform.position : Vector3.zero; return p + (Vector3)offset; }
		}

		/// <summary>World box of the shape; a bare collider is a point at its origin.</summary>
		public virtual Bounds bounds { get { return new Bounds(Origin, Vector3.zero); } }

		public virtual bool OverlapPoint(Vector2 point) { return bounds.Contains(new Vector3(point.x, point.y, bounds.center.z)); }
	}

	public class BoxCollider2D : Collider2D
	{
		[field: SerializeField] public Vector2 size { get; set; } = Vector2.one;

		/// <summary>Older name of offset.</summary>
		public Vector2 center { get { return offset; } set { offset = value; } }

		public override Bounds bounds { get { return new Bounds(Origin, size); } }
	}

	public class PolygonCollider2D : Collider2D
	{
		[SerializeField] List<Vector2[]> _paths = new List<Vector2[]> { new Vector2[0] };

		public int pathCount
		{
			get { return _paths.Count; }
			set { while (_paths.Count < value) _paths.Add(new Vector2[0]); if (value >= 0 && value < _paths.Count) _paths.RemoveRange(value, _paths.Count - value); }
		}

		/// <summary>The points of path 0, relative to the object.</summary>
		public Vector2[] points
		{
			get { return (Vector2[])_paths[0].Clone(); }
			set { _paths = new List<Vector2[]> { value != null ? (Vector2[])value.Clone() : new Vector2[0] }; }
		}

		public Vector2[] GetPath(int index) { return (Vector2[])_paths[index].Clone(); }

		public void SetPath(int index, Vector2[] points)
		{
			if (index >= _paths.Count) pathCount = index + 1;
			_paths[index] = (Vector2[])points.Clone();
		}

		public override Bounds bounds
		{
			get
			{
				Vector3 o = Origin;
				Bounds b = new Bounds(o, Vector3.zero);
				bool first = true;
				foreach (Vector2[] path in _paths)
				{
					foreach (Vector2 p in path)
					{
						Vector3 w = o + (Vector3)p;
						if (first) { b = new Bounds(w, Vector3.zero); first = false; }
						else b.Encapsulate(w);
					}
				}
				return b;
			}
		}

		/// <summary>Inside when a ray from the point crosses an odd number of edges of any path.</summary>
		public override bool OverlapPoint(Vector2 point)
		{
			Vector2 q = point - (Vector2)Origin;
			foreach (Vector2[] path in _paths)
			{
				bool inside = false;
				for (int i = 0, j = path.Length - 1; i < path.Length; j = i++)
				{
					if ((path[i].y > q.y) != (path[j].y > q.y)
						&& q.x < (path[j].x - path[i].x) * (q.y - path[i].y) / (path[j].y - path[i].y) + path[i].x)
						inside = !inside;
				}
				if (inside) return true;
			}
			return false;
		}
	}
}
