/*
 * Builds file and bundle paths relative to the project's Assets folder and maps the running
 * platform to a bundle target. Relative paths have Assets replaced by Application.dataPath before
 * being resolved to full paths. Bundle paths are laid out as base, then target, then quality, then
 * name.
 */
using System;
using UnityEngine;

namespace Bellanor
{
	public static class LoadingUtils
	{
		/// <summary>
		/// Four parent steps above Assets; GetRootFullPath prefixes this so the dataPath
		/// substitution and GetFullPath resolve the .. segments.
		/// </summary>
		public const string RELATIVE_ROOT_PATH = "Assets/../../../../";
		public const string RELATIVE_BASE_PATH = "Assets";

		public static string GetRootFullPath(string relativePath)
		{
			return GetFullPath(RELATIVE_ROOT_PATH + relativePath);
		}

		public static string GetFullPath(string relativePath)
		{
			if (Application.platform == RuntimePlatform.OSXEditor)
				return System.IO.Path.GetFullPath(Utils.ReplaceFirst(relativePath, RELATIVE_BASE_PATH, Application.dataPath));
			else
				return System.IO.Path.GetFullPath(Utils.ReplaceFirst(relativePath, RELATIVE_BASE_PATH, Application.dataPath).Replace("/", "\\"));
		}

		public static string GetRelativePath(string fullPath)
		{
			// Reverses GetFullPath by normalising to forward slashes and swapping dataPath back to
			// Assets; a path outside dataPath only has its slashes changed.
			return fullPath.Replace("\\", "/").Replace(Application.dataPath, RELATIVE_BASE_PATH);
		}

		public static string GetLocalWwwPath(string fullLocalPath)
		{
			string localPath = fullLocalPath.Replace('\\', '/');
			return (localPath.StartsWith("/") ? "file://" : "file:///") + localPath;
		}

		public static string GetBundlePath(string basePath, LoadingTarget target, LoadingQuality quality, string bundleName)
		{
			// basePath is used as is, so it must end with a separator: 'data/' with target ios
			// gives 'data/ios/<quality>/<name>'.
			return string.Format("{0}{1}/{2}/{3}", basePath, target.ToString(), quality.ToString(), bundleName);
		}

		public static string GetBundlePath(string basePath, LoadingTarget target, LoadingQuality quality)
		{
			return string.Format("{0}{1}/{2}", basePath, target.ToString(), quality);
		}

		public static LoadingTarget GetTarget(RuntimePlatform platform)
		{
			// Only Android, iOS, the Windows player and editor, the macOS editor and the web
			// players map to a target; every other platform throws NotImplementedException.
			switch (platform)
			{
				case RuntimePlatform.Android: return LoadingTarget.android;
				case RuntimePlatform.BB10Player: throw new NotImplementedException();
				case RuntimePlatform.FlashPlayer: throw new NotImplementedException();
				case RuntimePlatform.IPhonePlayer: return LoadingTarget.ios;
				case RuntimePlatform.LinuxPlayer: throw new NotImplementedException();
				case RuntimePlatform.MetroPlayerARM: throw new NotImplementedException();
				case RuntimePlatform.MetroPlayerX64: throw new NotImplementedException();
				case RuntimePlatform.MetroPlayerX86: throw new NotImplementedException();
				case RuntimePlatform.NaCl: throw new NotImplementedException();
				case RuntimePlatform.OSXDashboardPlayer: throw new NotImplementedException();
				case RuntimePlatform.OSXEditor: return LoadingTarget.win;
				case RuntimePlatform.OSXPlayer: throw new NotImplementedException();
				case RuntimePlatform.OSXWebPlayer: return LoadingTarget.web;
				case RuntimePlatform.PS3: throw new NotImplementedException();
				case RuntimePlatform.PS4: throw new NotImplementedException();
				case RuntimePlatform.PSM: throw new NotImplementedException();
				case RuntimePlatform.PSP2: throw new NotImplementedException();
				case RuntimePlatform.SamsungTVPlayer: throw new NotImplementedException();
				case RuntimePlatform.TizenPlayer: throw new NotImplementedException();
				case RuntimePlatform.WP8Player: throw new NotImplementedException();
				case RuntimePlatform.WindowsEditor: return LoadingTarget.win;
				case RuntimePlatform.WindowsPlayer: return LoadingTarget.win;
				case RuntimePlatform.WindowsWebPlayer: return LoadingTarget.web;
				case RuntimePlatform.XBOX360: throw new NotImplementedException();
				case RuntimePlatform.XboxOne: throw new NotImplementedException();
				default: throw new NotImplementedException();
			}
		}
	}
}
