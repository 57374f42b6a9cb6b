// Stand-in for the Unity engine's GameObject: a named node holding components and a RectTransform,
// active or not, found by name or tag. Blank placeholders add the component asked of them.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Headless;

namespace UnityEngine
{
	public sealed class GameObject : Object
	{
		internal readonly List<Component> _components = new List<Component>();
		internal bool _activeSelf = true;
		internal bool _blank;      // a placeholder for art that isn't here
		internal bool _asset;      // a prefab asset: outside the scene until instantiated
		internal int _depth;       // placeholder nesting depth
		internal bool _pendingFill;
		RectTransform _transform;

		public string tag = "Untagged";
		public int layer;

		public GameObject() : this("New Game Object") { }
		public GameObject(string name) : this(name, false) { }
		public GameObject(string name, params Type[] components) : this(name, false)
		{
			foreach (var t in components) AddComponent(t);
		}

		internal GameObject(string name, bool asset)
		{
			this.name = name;
			_asset = asset;
			_transform = new RectTransform();
			_transform._gameObject = this;
			_components.Add(_transform);
			if (!asset) Engine.AddRoot(this);
		}

		public Transform transform { get { return _transform; } }
		public GameObject gameObject { get { return this; } }
		public bool activeSelf { get { return _activeSelf; } }
		public bool active { get { return activeInHierarchy; } set { SetActive(value); } }

		public bool activeInHierarchy
		{
			get
			{
				if (_destroyed || !_activeSelf) return false;
				var parent = _transform._parent;
				return parent == null ? !_asset : parent._gameObject.activeInHierarchy;
			}
		}

		public bool isStatic { get; set; }

		public void SetActive(bool value)
		{
			if (_activeSelf == value || _destroyed) return;
			bool was = activeInHierarchy;
			_activeSelf = value;
			Engine.ActiveChanged(this, was);
		}

		public bool CompareTag(string t) { return tag == t; }

		// Components

		public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

		public Component AddComponent(Type type)
		{
			if (typeof(Transform).IsAssignableFrom(type)) return _transform;
			foreach (RequireComponent need in type.GetCustomAttributes(typeof(RequireComponent), true))
				foreach (var t in new[] { need.m_Type0, need.m_Type1, need.m_Type2 })
					if (t != null && GetComponents(t).Length == 0 && !t.IsAbstract) AddComponent(t);
			var c = (Component)Activator.CreateInstance(type, true);
			c._gameObject = this;
			_components.Add(c);
			Engine.ComponentAdded(c);
			return c;
		}

		public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }

		public Component GetComponent(Type type)
		{
			foreach (var c in _components)
				if (type.IsInstanceOfType(c)) return c;
			// On a blank object a missing component is created and added here instead of giving
			// null, which is what Unity gives when the object lacks the component.
			if (_blank && !_destroyed)
			{
				var concrete = Placeholders.ResolveType(name, type);
				if (concrete != null && !(Placeholders.Lacks?.Invoke(this, concrete) ?? false)) return AddComponent(concrete);
			}
			return null;
		}

		public Component GetComponent(string type)
		{
			return _components.FirstOrDefault(c => c.GetType().Name == type);
		}

		public T[] GetComponents<T>() { return _components.OfType<T>().ToArray(); }
		public Component[] GetComponents(Type type) { return _components.Where(type.IsInstanceOfType).ToArray(); }

		public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
		public T GetComponentInChildren<T>(bool includeInactive) { return (T)(object)GetComponentInChildren(typeof(T), includeInactive); }
		public Component GetComponentInChildren(Type type) { return GetComponentInChildren(type, false); }
		public Component GetComponentInChildren(Type type, bool includeInactive)
		{
			var found = Walk(includeInactive).SelectMany(g => g._components).FirstOrDefault(type.IsInstanceOfType);
			// When nothing matches and this object is blank, this falls back to creating the
			// component on this object itself. Unity would return null.
			return found ?? (_blank && (includeInactive || activeInHierarchy) ? GetComponent(type) : null);
		}

		public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
		public T[] GetComponentsInChildren<T>(bool includeInactive)
		{
			return Walk(includeInactive).SelectMany(g => g._components).OfType<T>().ToArray();
		}
		public Component[] GetComponentsInChildren(Type type) { return GetComponentsInChildren(type, false); }
		public Component[] GetComponentsInChildren(Type type, bool includeInactive)
		{
			return Walk(includeInactive).SelectMany(g => g._components).Where(type.IsInstanceOfType).ToArray();
		}

		public T GetComponentInParent<T>() { return (T)(object)GetComponentInParent(typeof(T)); }
		public Component GetComponentInParent(Type type)
		{
			// Inactive ancestors are searched too in this stub. Unity's GetComponentInParent skips
			// components on inactive objects.
			for (var t = _transform as Transform; t != null; t = t._parent)
				foreach (var c in t._gameObject._components)
					if (type.IsInstanceOfType(c)) return c;
			return null;
		}
		public T[] GetComponentsInParent<T>() { return GetComponentsInParent<T>(false); }
		/// <summary>
		/// includeInactive is ignored: every ancestor is searched. Unity leaves out inactive
		/// objects unless it is true.
		/// </summary>
		public T[] GetComponentsInParent<T>(bool includeInactive)
		{
			var list = new List<T>();
			for (var t = _transform as Transform; t != null; t = t._parent)
				list.AddRange(t._gameObject._components.OfType<T>());
			return list.ToArray();
		}

		// This object and its descendants, depth first; inactive branches only when asked.
		internal IEnumerable<GameObject> Walk(bool includeInactive)
		{
			if (!includeInactive && !activeInHierarchy) yield break;
			yield return this;
			foreach (var child in _transform._children.ToArray())
				foreach (var g in child._gameObject.Walk(includeInactive))
					yield return g;
		}

		// Messages

		public void SendMessage(string methodName) { SendMessage(methodName, null, SendMessageOptions.RequireReceiver); }
		public void SendMessage(string methodName, object value) { SendMessage(methodName, value, SendMessageOptions.RequireReceiver); }
		public void SendMessage(string methodName, SendMessageOptions options) { SendMessage(methodName, null, options); }
		/// <summary>
		/// options is ignored, so a missing receiver passes silently. Unity logs an error for
		/// RequireReceiver.
		/// </summary>
		public void SendMessage(string methodName, object value, SendMessageOptions options)
		{
			foreach (var c in _components.ToArray())
				if (c is MonoBehaviour mb) Engine.SendMessage(mb, methodName, value);
		}
		public void BroadcastMessage(string methodName) { BroadcastMessage(methodName, null); }
		public void BroadcastMessage(string methodName, object value)
		{
			foreach (var g in Walk(false).ToArray()) g.SendMessage(methodName, value, SendMessageOptions.DontRequireReceiver);
		}

		// Shortcuts of the old API

		public Renderer renderer { get { return GetComponent<Renderer>(); } }
		public Camera camera { get { return GetComponent<Camera>(); } }
		public Collider2D collider2D { get { return GetComponent<Collider2D>(); } }
		public Animation animation { get { return GetComponent<Animation>(); } }
		public ParticleSystem particleSystem { get { return GetComponent<ParticleSystem>(); } }

		// Lookups

		public static GameObject Find(string name)
		{
			foreach (var go in Engine.ActiveObjects())
				if (Transform.PathMatches(go.transform, name)) return go;
			return null;
		}

		public static GameObject FindWithTag(string tag) { return FindGameObjectsWithTag(tag).FirstOrDefault(); }
		public static GameObject FindGameObjectWithTag(string tag) { return FindWithTag(tag); }
		public static GameObject[] FindGameObjectsWithTag(string tag)
		{
			return Engine.ActiveObjects().Where(g => g.tag == tag).ToArray();
		}
	}

	public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }
}
