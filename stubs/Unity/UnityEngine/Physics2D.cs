// Stand-in for UnityEngine.Physics2D and RaycastHit2D: a ray down the z axis hits every live,
// enabled 2D collider whose shape holds the ray's x/y, nearest first.
using System.Collections.Generic;

namespace UnityEngine
{
	public struct RaycastHit2D
	{
		public Collider2D collider { get; set; }
		public Vector2 point { get; set; }
		public float distance { get; set; }
		public Transform transform { get { return collider != null ? collider.transform : null; } }
	}

	public static class Physics2D
	{
		public static RaycastHit2D[] GetRayIntersectionAll(Ray ray)
		{
			Collider2D.s_All.RemoveAll(c => c == null);
			List<RaycastHit2D> hits = new List<RaycastHit2D>();
			Vector2 p = ray.origin;
			foreach (Collider2D c in Collider2D.s_All)
			{
				if (!c.enabled || c.gameObject == null || !c.gameObject.activeInHierarchy) continue;
				if (!c.OverlapPoint(p)) continue;
				hits.Add(new RaycastHit2D { collider = c, point = p, distance = c.transform.position.z - ray.origin.z });
			}
			hits.Sort((a, b) => a.distance.CompareTo(b.distance));
			return hits.ToArray();
		}
	}
}
