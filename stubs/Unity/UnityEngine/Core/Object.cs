// Stand-in for the Unity engine's UnityEngine.Object: names, instance ids, the engine's "fake null",
// Instantiate, Destroy and the scene lookups, on top of the headless engine in Engine.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine.Headless;

namespace UnityEngine
{
	public class Object
	{
		static int _nextId;
		int _id = Interlocked.Increment(ref _nextId);
		string _name;
		internal bool _destroyed;

		public virtual string name
		{
			get { return _name ?? string.Empty; }
			set { _name = value; }
		}

		public HideFlags hideFlags { get; set; }

		public int GetInstanceID() { return _id; }

		// Instantiate of a plain asset (a material, a sprite...): a shallow copy with its own id.
		internal Object Copy()
		{
			var o = (Object)MemberwiseClone();
			o._id = Interlocked.Increment(ref _nextId);
			return o;
		}

		public override string ToString() { return name + " (" + GetType().Name + ")"; }

		static bool IsNull(Object o) { return ReferenceEquals(o, null) || o._destroyed; }

		public static bool operator ==(Object a, Object b)
		{
			bool an = IsNull(a), bn = IsNull(b);
			if (an || bn) return an && bn;
			return ReferenceEquals(a, b);
		}

		public static bool operator !=(Object a, Object b) { return !(a == b); }

		public static implicit operator bool(Object o) { return !IsNull(o); }

		public override bool Equals(object other)
		{
			if (other == null) return IsNull(this);
			return ReferenceEquals(this, other) && !_destroyed;
		}

		public override int GetHashCode() { return _id; }

		// Instantiate

		public static Object Instantiate(Object original) { return Cloner.Clone(original, null); }
		public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
		{
			var clone = Cloner.Clone(original, null);
			var t = TransformOf(clone);
			if (t != null) { t.position = position; t.rotation = rotation; }
			return clone;
		}
		public static Object Instantiate(Object original, Transform parent) { return Cloner.Clone(original, parent); }
		/// <summary>
		/// worldPositionStays is ignored here: the copy always keeps its local values under the
		/// parent. Unity keeps the world position when it is true.
		/// </summary>
		public static Object Instantiate(Object original, Transform parent, bool worldPositionStays) { return Cloner.Clone(original, parent); }
		public static T Instantiate<T>(T original) where T : Object { return (T)Cloner.Clone(original, null); }
		public static T Instantiate<T>(T original, Transform parent) where T : Object { return (T)Cloner.Clone(original, parent); }
		public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object { return (T)Cloner.Clone(original, parent); }
		public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object { return (T)Instantiate((Object)original, position, rotation); }

		static Transform TransformOf(Object o)
		{
			if (o is GameObject go) return go.transform;
			if (o is Component c) return c.transform;
			return null;
		}

		// Destroy

		public static void Destroy(Object obj) { Destroy(obj, 0f); }
		public static void Destroy(Object obj, float t)
		{
			if (IsNull(obj)) return;
			if (obj is GameObject || obj is Component) Engine.ScheduleDestroy(obj, t);
			else obj._destroyed = true;
		}
		public static void DestroyImmediate(Object obj) { DestroyImmediate(obj, false); }
		/// <summary>
		/// allowDestroyingAssets is ignored and any object may be destroyed. Unity refuses to
		/// destroy an asset unless it is true.
		/// </summary>
		public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
		{
			if (IsNull(obj)) return;
			if (obj is GameObject || obj is Component) Engine.DestroyNow(obj);
			else obj._destroyed = true;
		}
		/// <summary>
		/// Does nothing in this stub. Unity keeps the target alive across scene loads.
		/// </summary>
		public static void DontDestroyOnLoad(Object target) { }

		// Lookups: only objects active in the scene, as the engine does.

		public static T FindObjectOfType<T>() where T : Object { return (T)FindObjectOfType(typeof(T)); }
		public static Object FindObjectOfType(Type type) { return FindObjectsOfType(type).FirstOrDefault(); }
		public static T[] FindObjectsOfType<T>() where T : Object { return FindObjectsOfType(typeof(T)).Cast<T>().ToArray(); }
		public static Object[] FindObjectsOfType(Type type)
		{
			var found = new List<Object>();
			foreach (var go in Engine.ActiveObjects())
			{
				if (type == typeof(GameObject)) { found.Add(go); continue; }
				foreach (var c in go._components)
					if (type.IsInstanceOfType(c)) found.Add(c);
			}
			return found.ToArray();
		}
	}

	[Flags]
	public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSave = 52, HideAndDontSave = 61 }
}
