// Stand-in for the Unity engine's static services: Time (stepped by frame), Input (no device), Screen,
// Application (a web player), PlayerPrefs (kept in a file), Debug (to the log), SystemInfo, and the
// attributes the scripts use.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
	public static class Time
	{
		static readonly DateTime _start = DateTime.UtcNow;

		public static float time { get; private set; }
		public static float deltaTime { get; private set; }
		public static float unscaledTime { get { return time; } }
		public static float unscaledDeltaTime { get { return deltaTime; } }
		/// <summary>
		/// These values are plain copies of time or deltaTime here. Unity keeps unscaled time,
		/// smoothed deltaTime and a separate fixed-step clock.
		/// </summary>
		public static float smoothDeltaTime { get { return deltaTime; } }
		public static float fixedTime { get { return time; } }
		public static float fixedDeltaTime { get; set; } = 0.02f;
		/// <summary>
		/// timeScale is stored but never applied: deltaTime is the raw step, unlike Unity, which
		/// scales it.
		/// </summary>
		public static float timeScale { get; set; } = 1f;
		/// <summary>
		/// Equals total time and is never reset. Unity restarts it when a level loads.
		/// </summary>
		public static float timeSinceLevelLoad { get { return time; } }
		public static int frameCount { get; private set; }
		public static float realtimeSinceStartup { get { return (float)(DateTime.UtcNow - _start).TotalSeconds; } }

		internal static void Advance(float dt)
		{
			deltaTime = dt;
			time += dt;
			frameCount++;
		}
	}

	public enum KeyCode { None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32 }

	public static class Input
	{
		public static Vector3 mousePosition { get; set; }
		public static bool multiTouchEnabled { get; set; }
		public static int touchCount { get { return 0; } }
		public static Touch[] touches { get { return new Touch[0]; } }
		public static bool anyKey { get { return false; } }
		public static bool anyKeyDown { get { return false; } }
		public static Touch GetTouch(int index) { throw new ArgumentOutOfRangeException(nameof(index), "no touch"); }
		// A click of the program that runs the engine: the left button goes down and up in the next frame.
		internal static int clickFrame = -1;
		/// <summary>
		/// All three report true only on the single frame clickFrame, so one click reads as down,
		/// held and up at once. In Unity, down and up fall in separate frames.
		/// </summary>
		public static bool GetMouseButton(int button) { return button == 0 && Time.frameCount == clickFrame; }
		public static bool GetMouseButtonDown(int button) { return button == 0 && Time.frameCount == clickFrame; }
		public static bool GetMouseButtonUp(int button) { return button == 0 && Time.frameCount == clickFrame; }
		/// <summary>
		/// No device here: axes are always 0 and keys are never pressed.
		/// </summary>
		public static float GetAxis(string axisName) { return 0f; }
		public static bool GetKey(KeyCode key) { return false; }
		public static bool GetKeyDown(KeyCode key) { return false; }
		public static bool GetKeyUp(KeyCode key) { return false; }
		public static bool GetKeyDown(string key) { return false; }
	}

	public static class Screen
	{
		public static int width { get; set; } = 1024;
		public static int height { get; set; } = 768;
		/// <summary>
		/// Fixed at 96. Unity reports the display's own value.
		/// </summary>
		public static float dpi { get { return 96f; } }
		public static bool fullScreen { get; set; }
		public static void SetResolution(int w, int h, bool full) { width = w; height = h; fullScreen = full; }
	}

	public enum RuntimePlatform
	{
		OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, OSXWebPlayer = 3, OSXDashboardPlayer = 4, WindowsWebPlayer = 5,
		WindowsEditor = 7, IPhonePlayer = 8, PS3 = 9, XBOX360 = 10, Android = 11, NaCl = 12, LinuxPlayer = 13,
		FlashPlayer = 15, MetroPlayerX86 = 18, MetroPlayerX64 = 19, MetroPlayerARM = 20, WP8Player = 21,
		BB10Player = 22, TizenPlayer = 23, PSP2 = 24, PS4 = 25, PSM = 26, XboxOne = 27, SamsungTVPlayer = 28
	}

	public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

	public static class Application
	{
		public delegate void LogCallback(string condition, string stackTrace, LogType type);

		/// <summary>Every message logged through Debug, with its stack trace and kind.</summary>
		public static event LogCallback logMessageReceived;

		/// <summary>
		/// Fixed values: the engine always presents itself as a Windows web player outside the
		/// editor.
		/// </summary>
		public static RuntimePlatform platform { get { return RuntimePlatform.WindowsWebPlayer; } }
		public static bool isEditor { get { return false; } }
		public static bool isPlaying { get { return true; } }
		public static bool isMobilePlatform { get { return false; } }
		public static bool isWebPlayer { get { return true; } }
		/// <summary>
		/// Both point at the working folder, not at a game data or per-user folder as in Unity.
		/// </summary>
		public static string dataPath { get { return Directory.GetCurrentDirectory(); } }
		public static string persistentDataPath { get { return Directory.GetCurrentDirectory(); } }
		public static string streamingAssetsPath { get { return Path.Combine(Directory.GetCurrentDirectory(), "StreamingAssets"); } }
		public static string temporaryCachePath { get { return Path.GetTempPath(); } }
		public static string version { get { return "1.0"; } }
		public static string unityVersion { get { return "4.6.0"; } }
		/// <summary>
		/// Starts at 60. Unity's default is -1.
		/// </summary>
		public static int targetFrameRate { get; set; } = 60;
		public static bool runInBackground { get; set; }
		public static bool isQuitting { get; private set; }

		/// <summary>The last address OpenURL was asked to open, and the last call made to the hosting page.</summary>
		public static string lastOpenedURL { get; private set; }
		public static string lastExternalCall { get; private set; }

		public static void RegisterLogCallback(LogCallback handler) { logMessageReceived += handler; }
		public static void RegisterLogCallbackThreaded(LogCallback handler) { logMessageReceived += handler; }

		/// <summary>
		/// Only records and logs the address; nothing is opened.
		/// </summary>
		public static void OpenURL(string url) { lastOpenedURL = url; Debug.Log("Application.OpenURL " + url); }
		public static void ExternalCall(string functionName, params object[] args)
		{
			lastExternalCall = functionName;
			Debug.Log("Application.ExternalCall " + functionName + "(" + string.Join(", ", args) + "): no hosting page");
		}
		public static void ExternalEval(string script) { lastExternalCall = script; Debug.Log("Application.ExternalEval " + script + ": no hosting page"); }
		/// <summary>
		/// Only raises isQuitting; nothing is shut down.
		/// </summary>
		public static void Quit() { isQuitting = true; }
		public static void CaptureScreenshot(string filename) { Headless.Engine.CaptureScreenshot(filename); }

		internal static void Log(string condition, string stackTrace, LogType type)
		{
			logMessageReceived?.Invoke(condition, stackTrace, type);
		}
	}

	public static class PlayerPrefs
	{
		static Dictionary<string, JsonElement> _values;

		/// <summary>The file the preferences are kept in (the working folder's PlayerPrefs.json unless set).</summary>
		public static string path = "PlayerPrefs.json";

		static Dictionary<string, JsonElement> Values
		{
			get
			{
				if (_values == null)
					_values = File.Exists(path)
						? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(path))
						: new Dictionary<string, JsonElement>();
				return _values;
			}
		}

		/// <summary>
		/// Each set or delete writes the whole file at once. Unity writes preferences on Save or on
		/// quit.
		/// </summary>
		static void Set(string key, object value) { Values[key] = JsonSerializer.SerializeToElement(value); Save(); }

		public static void SetInt(string key, int value) { Set(key, value); }
		public static void SetFloat(string key, float value) { Set(key, value); }
		public static void SetString(string key, string value) { Set(key, value ?? string.Empty); }

		public static int GetInt(string key) { return GetInt(key, 0); }
		public static int GetInt(string key, int defaultValue)
		{
			return Values.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : defaultValue;
		}
		public static float GetFloat(string key) { return GetFloat(key, 0f); }
		public static float GetFloat(string key, float defaultValue)
		{
			return Values.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetSingle() : defaultValue;
		}
		public static string GetString(string key) { return GetString(key, string.Empty); }
		public static string GetString(string key, string defaultValue)
		{
			return Values.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : defaultValue;
		}

		public static bool HasKey(string key) { return Values.ContainsKey(key); }
		public static void DeleteKey(string key) { Values.Remove(key); Save(); }
		public static void DeleteAll() { Values.Clear(); Save(); }
		public static void Save() { File.WriteAllText(path, JsonSerializer.Serialize(Values)); }
	}

	public static class Debug
	{
		/// <summary>Where the log goes (standard error unless set).</summary>
		public static TextWriter output = Console.Error;

		public static bool isDebugBuild { get { return true; } }
		public static bool developerConsoleVisible { get; set; }

		static void Write(LogType type, object message)
		{
			var text = message == null ? "Null" : message.ToString();
			lock (output) output.WriteLine("[" + type + "] " + text);
			Application.Log(text, type == LogType.Log ? string.Empty : Environment.StackTrace, type);
		}

		public static void Log(object message) { Write(LogType.Log, message); }
		public static void Log(object message, Object context) { Write(LogType.Log, message); }
		public static void LogFormat(string format, params object[] args) { Write(LogType.Log, string.Format(format, args)); }
		public static void LogWarning(object message) { Write(LogType.Warning, message); }
		public static void LogWarning(object message, Object context) { Write(LogType.Warning, message); }
		public static void LogWarningFormat(string format, params object[] args) { Write(LogType.Warning, string.Format(format, args)); }
		public static void LogError(object message) { Write(LogType.Error, message); }
		public static void LogError(object message, Object context) { Write(LogType.Error, message); }
		public static void LogErrorFormat(string format, params object[] args) { Write(LogType.Error, string.Format(format, args)); }

		public static void LogException(Exception exception)
		{
			lock (output) output.WriteLine("[Exception] " + exception);
			Application.Log(exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? string.Empty, LogType.Exception);
		}
		public static void LogException(Exception exception, Object context) { LogException(exception); }

		public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed"); }
		public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, message); }

		public static void DrawLine(Vector3 start, Vector3 end) { }
		public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
		public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
		public static void DrawRay(Vector3 start, Vector3 dir) { }
		public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
		public static void Break() { }
	}

	public static class SystemInfo
	{
		/// <summary>This device's id: set by the program that runs the engine, else one kept in PlayerPrefs.</summary>
		public static string deviceUniqueIdentifier
		{
			get
			{
				// The id is a fresh GUID stored under a PlayerPrefs key, so DeleteAll or a new
				// PlayerPrefs path gives a new id. Unity derives it from the device.
				if (string.IsNullOrEmpty(_deviceId))
				{
					_deviceId = PlayerPrefs.GetString("__deviceId", string.Empty);
					if (_deviceId.Length == 0) { _deviceId = Guid.NewGuid().ToString("N"); PlayerPrefs.SetString("__deviceId", _deviceId); }
				}
				return _deviceId;
			}
			set { _deviceId = value; }
		}
		static string _deviceId;

		public static string deviceModel { get { return "Headless"; } }
		public static string deviceName { get { return Environment.MachineName; } }
		public static string operatingSystem { get { return Environment.OSVersion.ToString(); } }
		public static string graphicsDeviceName { get { return "None"; } }
		public static int graphicsMemorySize { get { return 0; } }
		public static string processorType { get { return Environment.ProcessorCount + " cores"; } }
		/// <summary>
		/// GC-available memory in bytes, shifted right by 20 to give megabytes. For example, 8 GiB
		/// (8,589,934,592 bytes) gives 8192.
		/// </summary>
		public static int systemMemorySize { get { return (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes >> 20); } }
	}

	[AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)] public sealed class HideInInspector : Attribute { }
	[AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteInEditMode : Attribute { }
	[AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
	[AttributeUsage(AttributeTargets.Method)] public sealed class ContextMenu : Attribute { public ContextMenu(string name) { } }
	[AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
	[AttributeUsage(AttributeTargets.Field)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
	[AttributeUsage(AttributeTargets.Field)] public sealed class SpaceAttribute : Attribute { public SpaceAttribute() { } public SpaceAttribute(float height) { } }
	[AttributeUsage(AttributeTargets.Field)] public sealed class TextAreaAttribute : Attribute { public TextAreaAttribute() { } public TextAreaAttribute(int min, int max) { } }
	[AttributeUsage(AttributeTargets.Field)]
	public sealed class RangeAttribute : Attribute
	{
		public readonly float min, max;
		public RangeAttribute(float min, float max) { this.min = min; this.max = max; }
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public sealed class RequireComponent : Attribute
	{
		public Type m_Type0, m_Type1, m_Type2;
		public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
		public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
		public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; m_Type2 = requiredComponent3; }
	}
}
