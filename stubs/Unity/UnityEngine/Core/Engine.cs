// The headless engine behind the Unity stand-in: the scene's root objects, the life cycle of
// MonoBehaviours (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy) run frame by frame,
// delayed destruction, and Unity-style messages found by name through reflection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Text;

namespace UnityEngine.Headless
{
	public static class Engine
	{
		static readonly List<GameObject> _roots = new List<GameObject>();
		static readonly List<MonoBehaviour> _behaviours = new List<MonoBehaviour>();
		static readonly List<KeyValuePair<Object, float>> _destroyQueue = new List<KeyValuePair<Object, float>>();
		static readonly List<MonoBehaviour> _activationQueue = new List<MonoBehaviour>();
		static readonly Dictionary<string, MethodInfo> _methods = new Dictionary<string, MethodInfo>();
		static int _suspended;

		/// <summary>The scene's root objects, in creation order.</summary>
		public static IReadOnlyList<GameObject> roots { get { return _roots; } }

		internal static void AddRoot(GameObject go) { if (!_roots.Contains(go)) _roots.Add(go); }
		internal static void RemoveRoot(GameObject go) { _roots.Remove(go); }

		/// <summary>Every object active in the scene, depth first.</summary>
		public static IEnumerable<GameObject> ActiveObjects()
		{
			foreach (var root in _roots.ToArray())
				foreach (var go in root.Walk(false))
					yield return go;
		}

		/// <summary>Runs one frame: Start where due, Update, Invoke, coroutines, LateUpdate, then destruction.</summary>
		public static void Step(float deltaTime)
		{
			Time.Advance(deltaTime);
			_behaviours.RemoveAll(b => b._destroyed);
			for (int pass = 0; pass < 8; pass++)
			{
				var starting = _behaviours.Where(b => !b._started && b._awakeCalled && b.isActiveAndEnabled).ToArray();
				if (starting.Length == 0) break;
				foreach (var b in starting) CallStart(b);
			}
			// Only Update and LateUpdate are sent in a frame; unlike Unity, this loop never sends
			// FixedUpdate or OnGUI and runs no physics or rendering.
			RunMessage("Update");
			Invokes.Run();
			Coroutines.Run();
			RunMessage("LateUpdate");
			ProcessDestroyQueue();
		}

		/// <summary>A mouse click at a screen position: Input reports the left button down and up in the next frame.</summary>
		public static void MouseClick(Vector3 position)
		{
			Input.mousePosition = position;
			Input.clickFrame = Time.frameCount + 1;
		}

		/// <summary>Quitting: every live behaviour gets OnApplicationQuit.</summary>
		public static void Quit()
		{
			foreach (var b in _behaviours.ToArray())
				if (!b._destroyed) Call(b, "OnApplicationQuit");
		}

		static void CallStart(MonoBehaviour b)
		{
			if (b._started || b._destroyed) return;
			b._started = true;
			if (CallForResult(b, "Start", null) is IEnumerator routine) Coroutines.Start(b, routine, "Start");
		}

		static void RunMessage(string message)
		{
			foreach (var b in _behaviours.ToArray())
				if (b._started && !b._destroyed && b.isActiveAndEnabled && Find(b.GetType(), message, 0) != null)
					Call(b, message);
		}

		// Life cycle

		internal static void ComponentAdded(Component c)
		{
			var go = c._gameObject;
			Suspend();
			try
			{
				if (c is MonoBehaviour mb) _behaviours.Add(mb);
				if (go._blank && !go._pendingFill) Placeholders.Fill(c);
			}
			finally { Resume(); }
			if (c is MonoBehaviour b) Activate(b);
		}

		// Components made by a clone: registered, and woken once the whole clone exists.
		internal static void Attach(Component c)
		{
			if (c is MonoBehaviour mb) { _behaviours.Add(mb); _activationQueue.Add(mb); }
		}

		internal static void Suspend() { _suspended++; }

		internal static void Resume()
		{
			if (--_suspended > 0) return;
			while (_activationQueue.Count > 0)
			{
				var b = _activationQueue[0];
				_activationQueue.RemoveAt(0);
				Activate(b);
			}
		}

		static void Activate(MonoBehaviour b)
		{
			if (_suspended > 0) { _activationQueue.Add(b); return; }
			if (b._destroyed || !b._gameObject.activeInHierarchy) return;
			if (!b._awakeCalled)
			{
				b._awakeCalled = true;
				Call(b, "Awake");
			}
			if (!b._enableCalled && b.isActiveAndEnabled && !b._destroyed)
			{
				b._enableCalled = true;
				Call(b, "OnEnable");
			}
		}

		static void Deactivate(MonoBehaviour b)
		{
			if (!b._enableCalled) return;
			b._enableCalled = false;
			Call(b, "OnDisable");
		}

		internal static void ActiveChanged(GameObject go, bool wasActive)
		{
			bool now = go.activeInHierarchy;
			if (now == wasActive) return;
			if (now)
			{
				foreach (var g in go.Walk(false).ToArray())
					foreach (var b in g._components.OfType<MonoBehaviour>().ToArray())
						Activate(b);
			}
			else
			{
				foreach (var g in go.Walk(true).ToArray())
					foreach (var b in g._components.OfType<MonoBehaviour>().ToArray())
					{
						Deactivate(b);
						Coroutines.StopAll(b);
					}
			}
		}

		internal static void EnabledChanged(MonoBehaviour b)
		{
			if (b.enabled) Activate(b);
			else Deactivate(b);
		}

		// Destruction

		internal static void ScheduleDestroy(Object obj, float delay)
		{
			_destroyQueue.Add(new KeyValuePair<Object, float>(obj, Time.time + delay));
		}

		static void ProcessDestroyQueue()
		{
			var due = _destroyQueue.Where(p => p.Value <= Time.time).ToArray();
			foreach (var p in due)
			{
				_destroyQueue.Remove(p);
				DestroyNow(p.Key);
			}
		}

		internal static void DestroyNow(Object obj)
		{
			if (obj._destroyed) return;
			if (obj is GameObject go)
			{
				var tree = go.Walk(true).ToArray();
				foreach (var g in tree)
					foreach (var b in g._components.OfType<MonoBehaviour>().ToArray())
						Deactivate(b);
				foreach (var g in tree)
					foreach (var b in g._components.OfType<MonoBehaviour>().ToArray())
						if (b._awakeCalled && !b._destroyed) Call(b, "OnDestroy"); // not again for a part an OnDestroy destroyed at once
				var t = go.transform;
				if (t._parent != null) t._parent._children.Remove(t);
				else RemoveRoot(go);
				t._parent = null;
				foreach (var g in tree)
				{
					foreach (var c in g._components) Forget(c);
					g._destroyed = true;
				}
			}
			else if (obj is Component c && !(c is Transform))
			{
				if (c is MonoBehaviour b)
				{
					Deactivate(b);
					if (b._awakeCalled) Call(b, "OnDestroy");
				}
				c._gameObject._components.Remove(c);
				Forget(c);
			}
		}

		static void Forget(Component c)
		{
			c._destroyed = true;
			if (c is MonoBehaviour b)
			{
				Coroutines.StopAll(b);
				Invokes.Cancel(b, null);
			}
		}

		// Messages

		static MethodInfo Find(Type type, string name, int args)
		{
			var key = type.FullName + ":" + name + ":" + args;
			if (_methods.TryGetValue(key, out var m)) return m;
			for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
			{
				m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
					.FirstOrDefault(x => x.Name == name && x.GetParameters().Length == args && !x.IsGenericMethodDefinition);
				if (m != null) break;
			}
			_methods[key] = m;
			return m;
		}

		internal static void Call(MonoBehaviour b, string name) { CallForResult(b, name, null); }

		internal static object CallForResult(MonoBehaviour b, string name, object value)
		{
			var m = value == null ? Find(b.GetType(), name, 0) : null;
			object[] args = null;
			if (m == null)
			{
				m = Find(b.GetType(), name, 1);
				if (m == null) return null;
				args = new[] { value };
			}
			try { return m.Invoke(b, args); }
			catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
			catch (ArgumentException e) { Debug.LogException(e); }
			return null;
		}

		internal static void SendMessage(MonoBehaviour b, string name, object value)
		{
			var m = Find(b.GetType(), name, 1) ?? Find(b.GetType(), name, 0);
			if (m == null) return;
			try { m.Invoke(b, m.GetParameters().Length == 1 ? new[] { value } : null); }
			catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
		}
	
		// The screen as text: the active objects that show a text or take a click, indented by depth.

		public static string Describe()
		{
			var sb = new StringBuilder();
			foreach (var root in _roots.ToArray()) Describe(root, 0, sb);
			return sb.ToString();
		}

		static bool Describe(GameObject go, int depth, StringBuilder sb)
		{
			if (!go.activeInHierarchy) return false;
			var line = new StringBuilder();
			foreach (var c in go._components.OrderBy(c => c.GetType().Name == "Image" ? 1 : 0)) // a drawn image last
			{
				var label = Label(c);
				if (label != null) line.Append(' ').Append(label);
			}
			var children = new StringBuilder();
			bool any = false;
			foreach (var child in go.transform._children.ToArray()) any |= Describe(child._gameObject, depth + 1, children);
			if (line.Length == 0 && !any) return false;
			sb.Append(new string(' ', depth * 2)).Append(go.name).Append(line).Append('\n').Append(children);
			return true;
		}

		// A component's part of the screen: its text, or what it does when clicked.
		static string Label(Component c)
		{
			if (c is SpriteRenderer sr) return sr.enabled && sr.sprite != null ? "[sprite " + sr.sprite.name + "]" : null;
			if (c is Transform || !(c is Behaviour b) || !b.enabled) return null;
			var type = c.GetType();
			for (var t = type; t != null; t = t.BaseType)
			{
				switch (t.Name)
				{
					case "Button": return Interactable(c) ? "[button]" : "[button, disabled]";
					case "Toggle": return "[toggle " + (Equals(Get(c, "isOn"), true) ? "on" : "off") + "]";
					case "InputField": return "[input \"" + Get(c, "text") + "\"]";
					case "Slider": return "[slider " + Get(c, "value") + "]";
					case "Text": case "TMP_Text": return "\"" + Get(c, "text") + "\"";
					case "Image": if (Get(c, "sprite") is Object sprite) return "[image " + sprite.name + "]"; break;
				}
			}
			if (type.GetInterfaces().Any(i => i.Name == "IPointerClickHandler" || i.Name == "IPointerUpHandler")) return "[clickable]";
			if (!Placeholders.IsEngineType(type) && MouseMessages.Any(m => HasMouseHandler(c, m))) return "[clickable]";
			if (IsClickable != null && IsClickable(c)) return "[clickable]";
			return null;
		}

		/// <summary>Components that take a click in a way of their own (the program that runs the engine says which).</summary>
		public static Func<Component, bool> IsClickable;

		static readonly string[] MouseMessages = { "OnMouseDown", "OnMouseUp", "OnMouseUpAsButton" };

		// A mouse message (Unity calls it on a click on the object), or a delegate field of that name that is set.
		internal static bool HasMouseHandler(Component c, string message)
		{
			const BindingFlags any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
			var type = c.GetType();
			if (type.GetMethod(message, any, null, Type.EmptyTypes, null) != null) return true;
			return type.GetField(message, any)?.GetValue(c) is Delegate;
		}

		static bool Interactable(Component c) { return !Equals(Get(c, "interactable"), false); }

		static object Get(Component c, string member)
		{
			var type = c.GetType();
			var p = type.GetProperty(member, BindingFlags.Instance | BindingFlags.Public);
			if (p != null) return p.GetValue(c);
			var f = type.GetField(member, BindingFlags.Instance | BindingFlags.Public);
			return f?.GetValue(c);
		}

		/// <summary>
		/// Unity would save a PNG image of the screen; here the file gets the text from Describe.
		/// </summary>
		internal static void CaptureScreenshot(string filename) { File.WriteAllText(filename, Describe()); }
	}
}
