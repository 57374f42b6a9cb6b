using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Bellanor;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Headless;

namespace Player
{
	/// <summary>
	/// What the game's scene held: its root objects with their managers, and what the prefabs would tell
	/// the blank placeholders (which fields hold prefabs, which item each list shows).
	/// </summary>
	static class Scene
	{
		static readonly Type[] Managers =
		{
			typeof(EventSystem), typeof(ViewManager), typeof(WindowManager), typeof(AuthManager), typeof(LoadingManager),
			typeof(AssetManager), typeof(FxManager), typeof(SettingsManager), typeof(SoundManager), typeof(InputManager),
			typeof(StartUpManager), typeof(Formulas), typeof(DebugConsole), typeof(CrashHandler), typeof(Help),
			typeof(Pool), typeof(UIPrePool), typeof(LoadingLogger), typeof(InfoPanel),
		};

		public static void Build(Options options)
		{
			PlayerPrefs.path = options.prefs;
			if (options.deviceId != null) SystemInfo.deviceUniqueIdentifier = options.deviceId;

			// The addresses go where the dev options screen reads them.
			var cookie = new Cookie();
			cookie.SetString(Cookie.server, options.server);
			cookie.SetString(Cookie.dataServer, options.data.TrimEnd('/'));
			if (options.chat != null) cookie.SetString(Cookie.chatServer, options.chat);
			cookie.Flush();

			Placeholders.IsPrefabField = IsPrefabField;

			foreach (var type in Managers)
				Placeholders.Blank(type.Name, false).AddComponent(type);

			var root = Placeholders.Blank("Bootstrap", false);
			root.SetActive(false);
			var build = root.AddComponent<BuildSettings>();
			build.versionBuild = options.build;
			build.targetSettings = new[] { new BuildSettings.TargetSetting { target = LoadingTarget.web, supportBundlesUpdate = true } };
			root.AddComponent<PersistentDataManager>();
			var bootstrap = root.AddComponent<Bootstrap>();
			bootstrap.Languages.AddRange(Languages(Path.Combine(options.DataFolder, "lang")));
			root.SetActive(true);
		}

		// The text assets the build embedded: English first, as the fallback.
		static IEnumerable<TextAsset> Languages(string folder)
		{
			if (!Directory.Exists(folder)) return new TextAsset[0];
			return Directory.GetFiles(folder)
				.OrderBy(f => f.EndsWith("_en") ? 0 : 1).ThenBy(f => f, StringComparer.Ordinal)
				.Select(f => new TextAsset(File.ReadAllBytes(f)) { name = Path.GetFileName(f) });
		}

		static bool IsPrefabField(FieldInfo f)
		{
			return f.Name.IndexOf("prefab", StringComparison.OrdinalIgnoreCase) >= 0
				|| f.DeclaringType == typeof(PopupsControls)
				|| (f.DeclaringType == typeof(SettingsControl) && f.Name == "gameOptionsControl");
		}
	}
}
