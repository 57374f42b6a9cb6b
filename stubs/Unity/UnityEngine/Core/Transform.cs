// Stand-in for the Unity engine's Transform and RectTransform: the hierarchy (parent, children, sibling
// order, lookups by name or path) and plain positions; every transform is a RectTransform.
using System.Collections;
using System.Collections.Generic;
using UnityEngine.Headless;

namespace UnityEngine
{
	public class Transform : Component, IEnumerable
	{
		internal Transform _parent;
		internal readonly List<Transform> _children = new List<Transform>();

		public Vector3 localPosition { get; set; }
		public Vector3 localScale { get; set; } = Vector3.one;
		public Quaternion localRotation { get; set; } = Quaternion.identity;
		public Vector3 localEulerAngles { get; set; }

		public Vector3 position
		{
			// World position here is just the parents' local positions added together; Unity also
			// applies each parent's rotation and scale.
			get { return _parent == null ? localPosition : _parent.position + localPosition; }
			set { localPosition = _parent == null ? value : value - _parent.position; }
		}
		/// <summary>
		/// Here rotation is simply the local rotation, and localEulerAngles is stored apart from
		/// localRotation, so setting one leaves the other unchanged; in Unity rotation is in world
		/// space and both are views of one value.
		/// </summary>
		public Quaternion rotation { get { return localRotation; } set { localRotation = value; } }
		public Vector3 eulerAngles { get { return localEulerAngles; } set { localEulerAngles = value; } }
		public Vector3 lossyScale { get { return localScale; } }
		/// <summary>
		/// These are fixed world axes; Unity turns right, up and forward by the transform's
		/// rotation.
		/// </summary>
		public Vector3 right { get { return new Vector3(1, 0, 0); } }
		public Vector3 up { get { return new Vector3(0, 1, 0); } }
		public Vector3 forward { get { return new Vector3(0, 0, 1); } }

		public Transform parent { get { return _parent; } set { SetParent(value); } }
		public Transform root { get { var t = this; while (t._parent != null) t = t._parent; return t; } }
		public int childCount { get { return _children.Count; } }

		public void SetParent(Transform newParent) { SetParent(newParent, true); }

		/// <summary>
		/// worldPositionStays is ignored: localPosition is kept, so the world position shifts with
		/// the new parent, whereas Unity given true adjusts localPosition to keep it.
		/// </summary>
		public void SetParent(Transform newParent, bool worldPositionStays)
		{
			if (newParent == _parent) return;
			if (newParent != null && newParent.IsChildOf(this))
			{
				Debug.LogError("Can't parent " + name + " to itself or to one of its children");
				return;
			}
			var go = _gameObject;
			bool was = go.activeInHierarchy;
			if (_parent != null) _parent._children.Remove(this);
			else Engine.RemoveRoot(go);
			_parent = newParent;
			if (newParent != null) newParent._children.Add(this);
			else if (!go._asset) Engine.AddRoot(go);
			Engine.ActiveChanged(go, was);
		}

		public Transform GetChild(int index) { return _children[index]; }
		public int GetSiblingIndex() { return _parent == null ? 0 : _parent._children.IndexOf(this); }
		public void SetSiblingIndex(int index)
		{
			if (_parent == null) return;
			var list = _parent._children;
			list.Remove(this);
			list.Insert(Mathf.Clamp(index, 0, list.Count), this);
		}
		public void SetAsFirstSibling() { SetSiblingIndex(0); }
		public void SetAsLastSibling() { SetSiblingIndex(int.MaxValue); }
		public void DetachChildren() { foreach (var c in _children.ToArray()) c.SetParent(null); }
		public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t._parent) if (t == p) return true; return false; }

		// Find("a/b") looks down the path from this transform's children. Below a blank placeholder, a
		// child that isn't there is a blank one too, as the prefab would have held it.
		public Transform Find(string name)
		{
			var t = this;
			foreach (var part in name.Split('/'))
			{
				if (part.Length == 0) continue;
				Transform next = null;
				foreach (var c in t._children) if (c.name == part) { next = c; break; }
				if (next == null)
				{
					var go = t._gameObject;
					if (!go._blank || go._destroyed) return null;
					next = new GameObject(part) { _blank = true, _depth = go._depth + 1 }.transform;
					next.SetParent(t, false);
				}
				t = next;
			}
			return t;
		}
		public Transform FindChild(string name) { return Find(name); }

		// Whether this transform's path ends with the given name or "a/b" path.
		internal static bool PathMatches(Transform t, string path)
		{
			var parts = path.Split('/');
			for (int i = parts.Length - 1; i >= 0; i--)
			{
				if (t == null || t.name != parts[i]) return false;
				t = t._parent;
			}
			return true;
		}

		public IEnumerator GetEnumerator() { return _children.ToArray().GetEnumerator(); }

		public void Translate(Vector3 translation) { localPosition += translation; }
		public void Translate(float x, float y, float z) { localPosition += new Vector3(x, y, z); }
		public void Rotate(Vector3 eulers) { localEulerAngles += eulers; }
		public void Rotate(float x, float y, float z) { localEulerAngles += new Vector3(x, y, z); }
		public void LookAt(Vector3 worldPosition) { }
		public void LookAt(Vector3 worldPosition, Vector3 worldUp) { }
		public void LookAt(Transform target) { }
		public Vector3 TransformPoint(Vector3 p) { return position + p; }
		public Vector3 InverseTransformPoint(Vector3 p) { return p - position; }
		public Vector3 TransformDirection(Vector3 d) { return d; }
	}

	public sealed class RectTransform : Transform
	{
		public enum Axis { Horizontal, Vertical }
		public enum Edge { Left, Right, Top, Bottom }

		public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
		public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
		public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
		public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

		public Vector2 anchoredPosition
		{
			get { return new Vector2(localPosition.x, localPosition.y); }
			set { localPosition = new Vector3(value.x, value.y, localPosition.z); }
		}
		public Vector3 anchoredPosition3D { get { return localPosition; } set { localPosition = value; } }

		public Vector2 offsetMin
		{
			get { return anchoredPosition - new Vector2(sizeDelta.x * pivot.x, sizeDelta.y * pivot.y); }
			set { var d = value - offsetMin; sizeDelta -= d; anchoredPosition += new Vector2(d.x * (1 - pivot.x), d.y * (1 - pivot.y)); }
		}
		public Vector2 offsetMax
		{
			get { return anchoredPosition + new Vector2(sizeDelta.x * (1 - pivot.x), sizeDelta.y * (1 - pivot.y)); }
			set { var d = value - offsetMax; sizeDelta += d; anchoredPosition += new Vector2(d.x * pivot.x, d.y * pivot.y); }
		}

		public Rect rect
		{
			get { return new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y); }
		}

		public void GetLocalCorners(Vector3[] corners)
		{
			var r = rect;
			corners[0] = new Vector3(r.xMin, r.yMin, 0);
			corners[1] = new Vector3(r.xMin, r.yMax, 0);
			corners[2] = new Vector3(r.xMax, r.yMax, 0);
			corners[3] = new Vector3(r.xMax, r.yMin, 0);
		}

		public void GetWorldCorners(Vector3[] corners)
		{
			GetLocalCorners(corners);
			for (int i = 0; i < 4; i++) corners[i] = position + corners[i];
		}

		public void SetSizeWithCurrentAnchors(Axis axis, float size)
		{
			sizeDelta = axis == Axis.Horizontal ? new Vector2(size, sizeDelta.y) : new Vector2(sizeDelta.x, size);
		}

		public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
		{
			SetSizeWithCurrentAnchors(edge == Edge.Left || edge == Edge.Right ? Axis.Horizontal : Axis.Vertical, size);
		}
	}
}
