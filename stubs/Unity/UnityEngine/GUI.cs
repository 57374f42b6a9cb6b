// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUISkin, GUIStyle): nothing is drawn,
// controls return their defaults (a button is never pressed, a toggle keeps its value).
namespace UnityEngine
{
	public class GUIStyleState
	{
		public Color textColor { get; set; } = Color.black;
	}

	public class GUIStyle
	{
		public GUIStyleState normal { get; set; } = new GUIStyleState();
		public int fontSize { get; set; }
	}

	public class GUISkin : Object
	{
		public GUIStyle label { get; set; } = new GUIStyle();
		public GUIStyle toggle { get; set; } = new GUIStyle();
		public GUIStyle button { get; set; } = new GUIStyle();
		public GUIStyle window { get; set; } = new GUIStyle();
	}

	public sealed class GUILayoutOption
	{
		internal readonly float value;
		internal GUILayoutOption(float value) { this.value = value; }
	}

	public static class GUI
	{
		public delegate void WindowFunction(int id);

		static GUISkin s_Skin;

		public static GUISkin skin
		{
			get { if (s_Skin == null) s_Skin = new GUISkin(); return s_Skin; }
			set { s_Skin = value; }
		}

		/// <summary>Draws nothing and calls nothing; the window keeps its rectangle.</summary>
		public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) { return clientRect; }

		public static void DragWindow(Rect position) { }
	}

	public static class GUILayout
	{
		public static GUILayoutOption Width(float width) { return new GUILayoutOption(width); }
		public static GUILayoutOption Height(float height) { return new GUILayoutOption(height); }

		public static void Label(string text, params GUILayoutOption[] options) { }
		public static bool Button(string text, params GUILayoutOption[] options) { return false; }
		public static bool Toggle(bool value, string text, params GUILayoutOption[] options) { return value; }

		public static void BeginHorizontal(params GUILayoutOption[] options) { }
		public static void EndHorizontal() { }
		public static void BeginVertical(params GUILayoutOption[] options) { }
		public static void EndVertical() { }
		/// <summary>
		/// This returns the position it was given; in Unity the returned position changes as the
		/// user scrolls.
		/// </summary>
		public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { return scrollPosition; }
		public static void EndScrollView() { }
	}

	/// <summary>Editor-only drawing aids: nothing is drawn.</summary>
	public static class Gizmos
	{
		public static Color color { get; set; } = Color.white;
		public static void DrawLine(Vector3 from, Vector3 to) { }
	}
}
