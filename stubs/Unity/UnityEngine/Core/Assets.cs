// Stand-in for the Unity engine's asset loading: TextAsset, Resources, WWW, AssetBundle and Caching.
// WWW reads files (a path or a file:// address) or loopback http; a host map sends fixed addresses to a
// local one. An asset bundle is a folder whose files are its assets, or a plain file; a name that isn't
// there is a blank placeholder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using UnityEngine.Headless;

namespace UnityEngine
{
	public class TextAsset : Object
	{
		readonly byte[] _bytes;
		public TextAsset() : this(new byte[0]) { }
		public TextAsset(string text) : this(Encoding.UTF8.GetBytes(text ?? string.Empty)) { }
		public TextAsset(byte[] bytes) { _bytes = bytes; }
		public byte[] bytes { get { return _bytes; } }
		public string text { get { return Encoding.UTF8.GetString(_bytes); } }
	}

	public class AsyncOperation : YieldInstruction
	{
		public bool isDone { get; internal set; } = true;
		public float progress { get { return isDone ? 1f : 0f; } }
		public int priority { get; set; }
		public bool allowSceneActivation { get; set; } = true;
	}

	public class ResourceRequest : AsyncOperation
	{
		internal Object _asset;
		public Object asset { get { return _asset; } }
	}

	public class AssetBundleRequest : AsyncOperation
	{
		internal Object _asset;
		public Object asset { get { return _asset; } }
		public Object[] allAssets { get { return new[] { _asset }; } }
	}

	public static class Resources
	{
		static readonly Dictionary<string, Object> _loaded = new Dictionary<string, Object>();

		public static T Load<T>(string path) where T : Object { return (T)Load(path, typeof(T)); }
		public static Object Load(string path) { return Load(path, typeof(Object)); }
		public static Object Load(string path, Type type)
		{
			// Unity returns null when nothing is at the path; this stub never does, making and
			// caching a placeholder named after the path's last part, so a null check after Load
			// never fires.
			var key = type.FullName + ":" + path;
			if (!_loaded.TryGetValue(key, out var asset) || asset == null)
				_loaded[key] = asset = Placeholders.Asset(Path.GetFileName(path), type);
			return asset;
		}
		public static ResourceRequest LoadAsync<T>(string path) where T : Object { return new ResourceRequest { _asset = Load(path, typeof(T)) }; }
		public static ResourceRequest LoadAsync(string path, Type type) { return new ResourceRequest { _asset = Load(path, type) }; }
		public static AsyncOperation UnloadUnusedAssets() { return new AsyncOperation(); }
		public static void UnloadAsset(Object assetToUnload) { }
	}

	public class AssetBundle : Object
	{
		readonly string _folder;
		readonly Dictionary<string, Object> _assets = new Dictionary<string, Object>();

		internal AssetBundle(string folder) { _folder = folder; }

		public Object mainAsset { get { return null; } }

		public bool Contains(string name) { return _folder != null && FileOf(name) != null; }

		string FileOf(string name)
		{
			if (_folder == null || !Directory.Exists(_folder)) return null;
			var exact = Path.Combine(_folder, name);
			if (File.Exists(exact)) return exact;
			return Directory.GetFiles(_folder, name + ".*").OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault();
		}

		public Object Load(string name, Type type)
		{
			var key = type.FullName + ":" + name;
			if (_assets.TryGetValue(key, out var asset) && asset != null) return asset;
			var file = FileOf(name);
			if (file != null && type == typeof(TextAsset)) asset = new TextAsset(File.ReadAllBytes(file)) { name = name };
			else asset = Placeholders.Asset(name, type);
			_assets[key] = asset;
			return asset;
		}
		public Object Load(string name) { return Load(name, typeof(Object)); }
		public T LoadAsset<T>(string name) where T : Object { return (T)Load(name, typeof(T)); }
		public Object LoadAsset(string name, Type type) { return Load(name, type); }
		public AssetBundleRequest LoadAsync(string name, Type type) { return new AssetBundleRequest { _asset = Load(name, type) }; }
		public AssetBundleRequest LoadAssetAsync(string name, Type type) { return new AssetBundleRequest { _asset = Load(name, type) }; }
		public void Unload(bool unloadAllLoadedObjects) { _assets.Clear(); }
	}

	public static class Caching
	{
		public static bool ready { get { return true; } }
		public static bool enabled { get; set; } = true;
		public static bool CleanCache() { return true; }
		public static bool IsVersionCached(string url, int version) { return false; }
	}

	public class WWW : IDisposable
	{
		static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

		/// <summary>Address prefixes sent elsewhere (like a hosts file): fixed addresses in the code go to a local one.</summary>
		public static readonly Dictionary<string, string> hostMap = new Dictionary<string, string>();

		readonly string _url;
		string _path;
		byte[] _bytes;
		string _error;
		Task _task;
		AssetBundle _bundle;

		public WWW(string url)
		{
			_url = url;
			var mapped = Map(url);
			try
			{
				if (mapped.StartsWith("http://") || mapped.StartsWith("https://"))
					_task = Fetch(mapped);
				else
					Read(mapped.StartsWith("file://") ? new Uri(mapped).LocalPath : mapped);
			}
			catch (Exception e) { _error = e.Message; }
		}

		/// <summary>
		/// The post data and form are dropped, so this makes a plain GET or file read, where Unity
		/// would send a POST with that body.
		/// </summary>
		public WWW(string url, byte[] postData) : this(url) { }
		public WWW(string url, WWWForm form) : this(url) { }

		/// <summary>
		/// The version and crc are ignored and nothing is cached, so each call loads anew, unlike
		/// Unity's cache.
		/// </summary>
		public static WWW LoadFromCacheOrDownload(string url, int version) { return new WWW(url); }
		public static WWW LoadFromCacheOrDownload(string url, int version, uint crc) { return new WWW(url); }

		static string Map(string url)
		{
			foreach (var pair in hostMap.OrderByDescending(p => p.Key.Length))
				if (url.StartsWith(pair.Key, StringComparison.Ordinal)) return pair.Value + url.Substring(pair.Key.Length);
			return url;
		}

		void Read(string path)
		{
			_path = path;
			if (Directory.Exists(path)) _bytes = new byte[0];
			else if (File.Exists(path)) _bytes = File.ReadAllBytes(path);
			else _error = "404 Not Found: " + path;
		}

		async Task Fetch(string url)
		{
			try
			{
				var response = await _http.GetAsync(url);
				if (!response.IsSuccessStatusCode) _error = (int)response.StatusCode + " " + response.ReasonPhrase;
				else _bytes = await response.Content.ReadAsByteArrayAsync();
			}
			catch (Exception e) { _error = e.Message; }
		}

		public string url { get { return _url; } }
		public bool isDone { get { return _task == null || _task.IsCompleted; } }
		public float progress { get { return isDone ? 1f : 0f; } }
		public string error { get { return isDone ? _error : null; } }
		public byte[] bytes { get { return isDone ? _bytes : null; } }
		public string text { get { return isDone && _bytes != null ? Encoding.UTF8.GetString(_bytes) : string.Empty; } }
		/// <summary>
		/// The downloaded bytes are not decoded: each read gives a new blank 2 by 2 texture, where
		/// Unity returns the loaded image.
		/// </summary>
		public Texture2D texture { get { return new Texture2D(2, 2); } }

		public AssetBundle assetBundle
		{
			get
			{
				if (!isDone || _error != null) return null;
				return _bundle ?? (_bundle = new AssetBundle(_path != null && Directory.Exists(_path) ? _path : null) { name = Path.GetFileName(_url.TrimEnd('/')) });
			}
		}

		public void Dispose() { }
	}

	public sealed class WWWForm
	{
		public void AddField(string fieldName, string value) { }
	}
}
