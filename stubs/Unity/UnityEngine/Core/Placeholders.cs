// The headless engine's stand-in for art and scene data that isn't here: blank placeholder objects that
// hold the component asked of them, with their serialised fields filled as Unity's deserialisation would,
// and Instantiate's deep copy of a hierarchy with references remapped onto the copy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.Headless
{
	public static class Placeholders
	{
		/// <summary>Which serialised fields hold a prefab (an asset outside the scene) rather than a child.</summary>
		public static Func<FieldInfo, bool> IsPrefabField = f => f.Name.IndexOf("prefab", StringComparison.OrdinalIgnoreCase) >= 0;

		/// <summary>The scene's knowledge of a field: a more specific component type for its blank (null: the field's type).</summary>
		public static Func<FieldInfo, object, Type> FieldComponent;

		/// <summary>The scene's knowledge that a blank object lacks a component it is asked for.</summary>
		public static Func<GameObject, Type, bool> Lacks;

		/// <summary>The scene's knowledge of what a prefab holds beyond its fields: told of each filled component of a blank.</summary>
		public static Action<Component> Filled;

		/// <summary>How deep placeholder children nest below a blank object.</summary>
		public static int MaxDepth = 5;

		static Dictionary<string, List<Type>> _types;
		static int _assemblyCount;

		/// <summary>A blank object in the scene, or a blank prefab asset outside it.</summary>
		public static GameObject Blank(string name, bool asset)
		{
			return new GameObject(name, asset) { _blank = true, _pendingFill = asset };
		}

		/// <summary>A blank asset of the asked type, named after it (what a bundle or Resources hands out).</summary>
		public static Object Asset(string name, Type type)
		{
			if (type == null || type == typeof(Object) || type == typeof(GameObject)) return Blank(name, true);
			if (typeof(Component).IsAssignableFrom(type)) return Blank(name, true).GetComponent(type);
			if (type.IsAbstract || type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null)
				return null;
			var o = (Object)Activator.CreateInstance(type, true);
			o.name = name;
			return o;
		}

		static void IndexTypes()
		{
			var asms = AppDomain.CurrentDomain.GetAssemblies();
			if (_types == null || asms.Length != _assemblyCount)
			{
				_assemblyCount = asms.Length;
				_types = new Dictionary<string, List<Type>>();
				foreach (var a in asms)
				{
					Type[] ts;
					try { ts = a.GetTypes(); } catch (ReflectionTypeLoadException e) { ts = e.Types.Where(t => t != null).ToArray(); }
					foreach (var t in ts.Where(t => typeof(Component).IsAssignableFrom(t) && !t.IsAbstract))
					{
						if (!_types.TryGetValue(t.Name, out var list)) _types[t.Name] = list = new List<Type>();
						list.Add(t);
					}
				}
			}
		}

		/// <summary>The component type a blank object named so gives when asked for `wanted`.</summary>
		internal static Type ResolveType(string objectName, Type wanted)
		{
			if (!typeof(Component).IsAssignableFrom(wanted) || typeof(Transform).IsAssignableFrom(wanted)) return null;
			IndexTypes();
			var name = objectName.Replace("(Clone)", "").Trim();
			if (_types.TryGetValue(name, out var list))
			{
				var fit = list.FirstOrDefault(wanted.IsAssignableFrom);
				if (fit != null) return fit;
			}
			return wanted.IsAbstract || wanted.IsInterface ? null : wanted;
		}

		internal static bool IsEngineType(Type t) { return t.Assembly == typeof(Object).Assembly; }

		internal static IEnumerable<FieldInfo> SerializedFields(Type type)
		{
			for (var t = type; t != null && t != typeof(object); t = t.BaseType)
				foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					if ((f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && !f.IsInitOnly && !f.IsNotSerialized
						&& !typeof(Delegate).IsAssignableFrom(f.FieldType))
						yield return f;
		}

		/// <summary>Fills the serialised fields of a component of a blank object that are still empty.</summary>
		internal static void Fill(Component c)
		{
			FillFields(c, c._gameObject, c._gameObject._depth);
			Filled?.Invoke(c);
		}

		// The engine's own components get only their structural references (a scroll view's content...).
		static bool Structural(Type t) { return t == typeof(GameObject) || typeof(Transform).IsAssignableFrom(t); }

		static void FillFields(object target, GameObject owner, int depth)
		{
			foreach (var f in SerializedFields(target.GetType()))
			{
				if ((IsEngineType(f.DeclaringType) && !Structural(f.FieldType)) || f.GetValue(target) != null) continue;
				var value = Make(f, target, owner, depth);
				if (value != null) f.SetValue(target, value);
			}
		}

		static object Make(FieldInfo f, object target, GameObject owner, int depth)
		{
			var ft = f.FieldType;
			if (ft == typeof(string)) return string.Empty;
			if (ft.IsArray) return Array.CreateInstance(ft.GetElementType(), 0);
			if (ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>)) return Activator.CreateInstance(ft);
			if (ft == typeof(GameObject) || typeof(Component).IsAssignableFrom(ft))
			{
				if (depth >= MaxDepth) return null;
				bool prefab = IsPrefabField(f);
				// A blank prefab of the component's own kind would hold another one, without end.
				if (prefab && ft.IsInstanceOfType(target)) return null;
				if (!prefab && ft != typeof(GameObject) && !IsEngineType(ft))
				{
					// A reference to a component of this object or of an ancestor, as a scene would hold.
					for (var t = owner.transform; t != null; t = t._parent)
						foreach (var c in t._gameObject._components)
							if (ft.IsInstanceOfType(c) && c != target) return c;
				}
				var child = prefab ? Blank(f.Name, true) : new GameObject(f.Name) { _blank = true, _depth = depth + 1 };
				if (!prefab) child.transform.SetParent(owner.transform, false);
				return ft == typeof(GameObject) ? (object)child : child.GetComponent(FieldComponent?.Invoke(f, target) ?? ft);
			}
			if (typeof(Object).IsAssignableFrom(ft)) return Asset(f.Name, ft);
			if (ft.IsClass && !ft.IsAbstract && ft.IsSerializable && depth < MaxDepth
				&& ft.GetConstructor(Type.EmptyTypes) != null)
			{
				var o = Activator.CreateInstance(ft);
				FillFields(o, owner, depth + 1);
				return o;
			}
			return null;
		}
	}

	/// <summary>Instantiate: a deep copy of a hierarchy, or a shallow copy of a plain asset.</summary>
	static class Cloner
	{
		internal static Object Clone(Object original, Transform parent)
		{
			if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
			var srcGo = original as GameObject ?? (original as Component)?._gameObject;
			if (srcGo == null) return original.Copy();
			Engine.Suspend();
			try
			{
				if (srcGo._pendingFill)
				{
					srcGo._pendingFill = false;
					foreach (var c in srcGo._components.ToArray()) Placeholders.Fill(c);
				}
				var map = new Dictionary<Object, Object>();
				var copy = CopyTree(srcGo, map);
				copy.name = srcGo.name + "(Clone)";
				foreach (var pair in map.ToArray())
					if (pair.Key is Component from) CopyFields(from, pair.Value, map, 0);
				if (parent != null) copy.transform.SetParent(parent, false);
				return map[original];
			}
			finally { Engine.Resume(); }
		}

		static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
		{
			var go = new GameObject(src.name) { _activeSelf = src._activeSelf, _blank = src._blank, _depth = src._depth, tag = src.tag, layer = src.layer };
			map[src] = go;
			var st = (RectTransform)src.transform;
			var t = (RectTransform)go.transform;
			map[st] = t;
			t.localPosition = st.localPosition; t.localScale = st.localScale; t.localRotation = st.localRotation;
			t.localEulerAngles = st.localEulerAngles; t.anchorMin = st.anchorMin; t.anchorMax = st.anchorMax;
			t.pivot = st.pivot; t.sizeDelta = st.sizeDelta;
			foreach (var c in src._components)
			{
				if (c is Transform) continue;
				var copy = (Component)Activator.CreateInstance(c.GetType(), true);
				copy._gameObject = go;
				if (c is Behaviour b) ((Behaviour)copy).SetEnabledSilently(b.enabled);
				go._components.Add(copy);
				map[c] = copy;
			}
			// Parents first, as Unity wakes and starts a prefab's instance.
			foreach (var c in go._components) Engine.Attach(c);
			foreach (var child in src.transform._children.ToArray())
				CopyTree(child._gameObject, map).transform.SetParent(t, false);
			return go;
		}

		static void CopyFields(object from, object to, Dictionary<Object, Object> map, int depth)
		{
			foreach (var f in Placeholders.SerializedFields(from.GetType()))
				f.SetValue(to, CopyValue(f.GetValue(from), f.GetValue(to), map, depth));
		}

		static object CopyValue(object v, object fresh, Dictionary<Object, Object> map, int depth)
		{
			if (v == null) return null;
			if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
			var t = v.GetType();
			if (t.IsValueType || v is string) return v;
			if (v is Array a)
			{
				var copy = Array.CreateInstance(t.GetElementType(), a.Length);
				for (int i = 0; i < a.Length; i++) copy.SetValue(CopyValue(a.GetValue(i), null, map, depth + 1), i);
				return copy;
			}
			if (v is IList list && t.IsGenericType)
			{
				var copy = (IList)Activator.CreateInstance(t);
				foreach (var e in list) copy.Add(CopyValue(e, null, map, depth + 1));
				return copy;
			}
			if (t.IsSerializable && depth < 8 && t.GetConstructor(Type.EmptyTypes) != null)
			{
				var copy = fresh ?? Activator.CreateInstance(t);
				CopyFields(v, copy, map, depth + 1);
				return copy;
			}
			return fresh;
		}
	}
}
