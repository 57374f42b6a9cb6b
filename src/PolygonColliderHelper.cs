/*
 * Moves the first path of the assigned PolygonCollider2D along with this object by adding each
 * frame's local position change to every path point. When the object is selected in the editor, it
 * also draws that path as a closed green outline.
 */
using UnityEngine;

namespace Bellanor
{
	[ExecuteInEditMode]
	public class PolygonColliderHelper : MonoBehaviour
	{
		public PolygonCollider2D collider;
		
		private Vector3 _lastFramePos;
	
		private void Start()
		{
			_lastFramePos = this.transform.localPosition;
		}
	
		private void Update()
		{
			// Converting to Vector2 drops the z part of the movement; only x and y shift the path.
			Vector2 deltaPos = this.transform.localPosition - _lastFramePos;
			_lastFramePos = this.transform.localPosition;

			Vector2[] points = collider.GetPath(0);
			for (int i = 0; i < points.Length; ++i) {
				points[i] += deltaPos;
			}
			
			collider.SetPath(0, points);
		}

		private void OnDrawGizmosSelected()
		{
			if (collider == null)
				return;

			Gizmos.color = Color.green;

			Vector2[] points = collider.GetPath(0);
			Vector3 scenePos = collider.gameObject.transform.position;
			Vector3 sceneScale = collider.gameObject.transform.localScale;
			
			for (int i = 0; i < points.Length; ++i) {
				// Points are scaled by localScale and offset by world position only, so rotation
				// and parent scale are not applied to the drawn outline.
				Vector3 v3StartPos = Vector3.Scale (points[i], sceneScale);
				if (i < points.Length - 1) {
					Vector3 v3EndPos = Vector3.Scale (points[i + 1], sceneScale);
					Gizmos.DrawLine(v3StartPos + scenePos, scenePos + v3EndPos);
				} else {
					// The last point is joined back to the first to close the outline.
					Vector3 v3EndPos = Vector3.Scale (points[0], sceneScale);
					Gizmos.DrawLine(v3StartPos + scenePos, scenePos + v3EndPos);
				}
			}
		}
	}
}
