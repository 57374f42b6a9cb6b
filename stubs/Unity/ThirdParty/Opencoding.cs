// Stand-in for the Opencoding Console Pro package (DebugConsole, LogHistory, LogHandler): only what src/ calls.
using System.Collections.Generic;
using UnityEngine;

public enum LogHistoryLogType
{
	Log,
	Warning,
	Error,
}

// The console's message history: keeps the latest messages it is given.
public class LogHistory
{
	const int MaxEntries = 1000;

	public static LogHistory Instance { get; } = new LogHistory();

	readonly List<KeyValuePair<LogHistoryLogType, string>> _entries = new List<KeyValuePair<LogHistoryLogType, string>>();

	public void LogMessage(string message, LogHistoryLogType type)
	{
		if (_entries.Count == MaxEntries) _entries.RemoveAt(0);
		_entries.Add(new KeyValuePair<LogHistoryLogType, string>(type, message));
	}
}

namespace Opencoding.Console
{
	// The console has no screen here: it is hidden unless the code shows it.
	public static class DebugConsole
	{
		public static bool IsVisible { get; set; }
	}
}

namespace Opencoding.LogHistory
{
	// Passes every engine log message (Application.logMessageReceived) to the registered callbacks.
	public static class LogHandler
	{
		static readonly List<Application.LogCallback> _callbacks = new List<Application.LogCallback>();

		public static void RegisterLogCallback(Application.LogCallback callback)
		{
			if (_callbacks.Count == 0) Application.logMessageReceived += OnLogMessage;
			_callbacks.Add(callback);
		}

		public static void UnRegisterLogCallback(Application.LogCallback callback)
		{
			_callbacks.Remove(callback);
			if (_callbacks.Count == 0) Application.logMessageReceived -= OnLogMessage;
		}

		static void OnLogMessage(string condition, string stackTrace, LogType type)
		{
			foreach (var callback in _callbacks.ToArray()) callback(condition, stackTrace, type);
		}
	}
}

namespace Opencoding.UI
{
	// Imported by src/ files; nothing from it is used. The internal marker keeps the namespace in the assembly.
	internal static class NamespaceMarker { }
}

namespace Opencoding.UI.Effects
{
	// Imported by src/ files; nothing from it is used. The internal marker keeps the namespace in the assembly.
	internal static class NamespaceMarker { }
}

namespace Opencoding.Ui
{
	// Imported by src/ files; nothing from it is used. The internal marker keeps the namespace in the assembly.
	internal static class NamespaceMarker { }
}

namespace Opencoding.CommandHandlers
{
	// Imported by src/ files; nothing from it is used. The internal marker keeps the namespace in the assembly.
	internal static class NamespaceMarker { }
}

namespace Opencoding.CommandHandlerSystem
{
	// Imported by src/ files; nothing from it is used. The internal marker keeps the namespace in the assembly.
	internal static class NamespaceMarker { }
}

namespace Opencoding.Utility
{
	// Imported by src/ files; nothing from it is used. The internal marker keeps the namespace in the assembly.
	internal static class NamespaceMarker { }
}
