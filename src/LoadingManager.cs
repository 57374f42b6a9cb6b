/*
 * Finds, downloads and tracks asset bundles and the named assets inside them, through one
 * MonoBehaviour reached by a static instance. Initialize builds the server and embedded bundle
 * paths, registers the prefab-supplied static assets and starts fetching settings.json. Update
 * then moves the state from LoadingSettings through LoadingFat to Initialized, where the fat
 * file's bundles and assets are registered as handles keyed by type and name. Update also raises
 * the load level from the user's level and downloads queued bundles one at a time. Settings, fat,
 * download and static-data failures call Shutdown, which clears the registries and returns to
 * UnInitialized.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Bellanor
{
public class LoadingManager : MonoBehaviour
{
	/// <summary>
	/// Read by Initialize only when running in the editor: local bundle mode reads the build output
	/// folder, server bundle mode reads the given server path.
	/// </summary>
	public enum EditorMode
	{
		EditorModeImmediate, // only used when loading is not initialized, AB would NOT load.
		EditorModeLocalBundle,
		EditorModeServerBundle,
	}

	/// <summary>
	/// Shutdown puts the manager back to UnInitialized from any state, so Initialize can run again.
	/// </summary>
	public enum ManagerState
	{
		UnInitialized,
		LoadingSettings,
		LoadingFat,
		Initialized,
	}


	/// <summary>
	/// Cloned by InitializeStaticAssets; its entries become handles in a "static" bundle that is
	/// created already Loaded.
	/// </summary>
	public		LoadingStaticAssets					loadingStaticAssetsPrefabs;
	private		LoadingStaticAssets					_loadingStaticAssets;


	// configs
	public		EditorMode							editorMode;
	public		LoadingQuality						editorAssetQuality = LoadingQuality.high;
	public		bool								editorClearCacheOnStart;
	public		string								editorBuildOutputGamePath = "Assets/../build/game/";
	public		string								editorBuildOutputBundlePath = "Assets/../build/bundles/";
	public		string								editorEmbeddedBundlePath = "Assets/StreamingAssets/bundles/";
	/// <summary>
	/// Both paths end in a slash so GetBundlePath can append a bundle name directly; they are built
	/// as root, then target, "/", quality, "/".
	/// </summary>
	private		string								_serverBundlesPath;
	private		string								_embeddedBundlesPath;


	private		ManagerState						_state;
	private		LoadingTarget						_target;
	private		LoadingReference					_fatRefence;

	public		Action								OnCurrentLoadedLevelChanged;
	private		LoadingBundle						_loadingBundle;
	private		LoadingBundle						_staticBundle;
	private		List<LoadingHandle>					_staticHandles;
	/// <summary>
	/// _bundles holds every registered bundle, including the static, fat and static-data ones;
	/// _levelBundles holds only non-dynamic fat entries, sorted by load level.
	/// </summary>
	private		List<LoadingBundle>					_bundles = new List<LoadingBundle>();
	private		List<LoadingBundle>					_levelBundles = new List<LoadingBundle>();
	private		Dictionary<Type, Dictionary<string, LoadingHandle>>	_typeNameHandleMapping = new Dictionary<Type, Dictionary<string, LoadingHandle>>(); // _type -> (_name -> _handle)
	private		List<LoadingHandle>					_handles = new List<LoadingHandle>();
	private		LoadingSetting						_loadingSetting;


	private		LoadingReference					_staticDataHash;
	private		LoadingReference					_staticData;


	private		WWW									_settingsWWW;
	private		WWW									_loadingBundleWWW;
	internal	Action								OnUpdateHandleAsyncLoading;


	private		LoadingQuality						_assetQuality = LoadingQuality.high;
	private		LoadingQuality						_loadingQuality;


	/// <summary>
	/// -1 means nothing reached or requested yet; RequestBundleLevel only raises the requested
	/// level, and UpdateLoadLevel copies it to the current one once its bundles are all Loaded.
	/// </summary>
	private		int									_currentLoadLevel = -1;
	private		int									_requestedLoadLevel = -1;
	private		List<LoadingBundle>					_requestedBundles = new List<LoadingBundle>();
				
	public		int									initialLoadLevel = 5;
				
	private		bool								_staticDataLoaded;

	private		LoadingBundle						_staticDataBundle;
	private		string								_status = "Not Initilized";

	private		static LoadingManager				_instance = null;


	public event Action<UInt16> OnShutdown;

	/// <summary>
	/// For LoadingQuality.high this gives "high_bundlefat", which is both the fat bundle's name and
	/// its TextAsset's name.
	/// </summary>
	public static string GetFatFileName(LoadingQuality quality)
	{
		return string.Format("{0}_bundlefat", quality.ToString());
	}

	public static string GetStaticDataFileName()
	{
		return "staticdata";
	}

	public static string GetStaticDataFileNameHash()
	{
		return "staticdata_hash";
	}

	public ManagerState state{
		get{
			return _state;			
		}
	}
	
	public bool isInitialized()
	{
		return _state == ManagerState.Initialized;
	}

	internal List<LoadingBundle> bundles{
		get{
			return _bundles;
		}
	}

	internal List<LoadingHandle> handles{
		get{
			return _handles;
		}
	}

	public int currentLoadLevel
	{
		get{
			return _currentLoadLevel;
		}
	}

	public int requestedLoadLevel
	{
		get{
			return _requestedLoadLevel;
		}
	}

	public LoadingSetting LoadingSetting
	{
		get{
			return _loadingSetting;
		}
	}

	public LoadingBundle loadingBundle
	{
		get{
			return _loadingBundle;
		}
	}

	public WWW loadingBundleWWW
	{
		get{
			return _loadingBundleWWW;
		}
	}

	public float loadingBundleProgress
	{
		get {
			if (null == _loadingBundleWWW)
			{
				return 0.0f;
			}
			return loadingBundleWWW.progress;
		}
	}

	/// <summary>
	/// Counts only progress strictly between 1% and 99%, so 0.005 or 0.995 both read as not
	/// downloading.
	/// </summary>
	public bool isDownloadingBundle
	{
		get {
			return loadingBundleProgress > 0.01f && loadingBundleProgress < 0.99f;
		}
	}

	public string status
	{
		get {
			return _status;
		}
	}

	/// <summary>
	/// Found in the scene on first access and kept across scene loads; later calls return the
	/// cached object.
	/// </summary>
	public static LoadingManager instance
	{
		get {
			if (_instance == null)
			{
				_instance = GameObject.FindObjectOfType<LoadingManager>();
                DontDestroyOnLoad(_instance.gameObject);
			}
			return _instance;
		}
	}

	public LoadingQuality assetQuality
	{
		get
		{
			return _assetQuality;
		}
	}

	public LoadingTarget target
	{
		get {
			return _target;
		}
	}

	public string serverBundlesPath
	{
		get
		{
			return _serverBundlesPath;
		}
	}

	public string embeddedBundlesPath
	{
		get
		{
			return _embeddedBundlesPath;
		}
	}


	/// <summary>
	/// Returns at once unless UnInitialized, so a repeat call before Shutdown is ignored. A build
	/// version that differs from the one stored in the game cookie forces a cache clear and records
	/// the new version. It ends by starting the settings.json request that Update polls, taken from
	/// the server path only when the build supports bundle updates for this target.
	/// </summary>
	public void Initialize(string bundlesServerPath, LoadingQuality quality, bool clearCache)
	{
		Logger.Log(LogCategory.Loading, "LoadingManager::Initialize({0})", bundlesServerPath);
		if (_state != ManagerState.UnInitialized)
		{
			return;
		}

		_loadingQuality = quality;

		LoadingDebug.Assert(_state == ManagerState.UnInitialized);

		if (Game.instance.gameCookie.GetString("last_bundle_version", string.Empty) != Bootstrap.instance.buildSettings.GetVersion())
		{
			clearCache = true;
			Game.instance.gameCookie.SetString("last_bundle_version", Bootstrap.instance.buildSettings.GetVersion());
			Game.instance.gameCookie.Flush();
		}

		if (clearCache)
		{
			Caching.CleanCache();
		}

		if (Application.isEditor)
		{
			_target = LoadingUtils.GetTarget(Application.platform);
		}
		else
		{
			_target = LoadingUtils.GetTarget(Application.platform);
		}

		string targetName = _target.ToString();
		string qualityName = quality.ToString();
		if (Application.isEditor)
		{
			switch (editorMode)
			{
			// Returns before any path or settings request is set, so the state stays UnInitialized
			// and Update does nothing.
			case EditorMode.EditorModeImmediate:
				LoadingDebug.Error("EditorModeImmediate not supported in engine");
				InitializeStaticAssets();
				return;
			case EditorMode.EditorModeLocalBundle:
				{
					var fullPath = LoadingUtils.GetFullPath(editorBuildOutputBundlePath);
					// Both paths share the build output folder; the embedded one is told apart by
					// "_embedded" after the quality folder.
					_serverBundlesPath = string.Format("{0}{1}/{2}/", LoadingUtils.GetLocalWwwPath(fullPath), targetName, qualityName);
					_embeddedBundlesPath = string.Format("{0}{1}/{2}_embedded/", LoadingUtils.GetLocalWwwPath(fullPath), targetName, qualityName);
				}
				break;
			case EditorMode.EditorModeServerBundle:
				_serverBundlesPath = string.Format("{0}{1}/{2}/", bundlesServerPath, targetName, qualityName);
				_embeddedBundlesPath = string.Format("{0}{1}/{2}_embedded/", bundlesServerPath, targetName, qualityName);
				break;
			default:
				throw new NotImplementedException();
			}
		}
		else
		{
			_serverBundlesPath = string.Format("{0}{1}/{2}/", bundlesServerPath, targetName, qualityName);
			_embeddedBundlesPath = string.Format("{0}/bundles/{1}/{2}/", Application.streamingAssetsPath, targetName, qualityName);
		}

		InitializeStaticAssets();
		_state = ManagerState.LoadingSettings;
		string settingPath;
		if (Bootstrap.instance.buildSettings.IsSupportBundleUpdate(target))
		{
			settingPath = _serverBundlesPath + "settings.json";
		}
		else
		{
			settingPath = _embeddedBundlesPath + "settings.json";
		}
		Logger.Log(LogCategory.Loading, "LoadingManager settingPath = {0}", settingPath);
		_settingsWWW = new WWW(settingPath);
	}

	/// <summary>
	/// Bundle location is Invalid and state Loaded, so these handles never go through a download;
	/// each entry goes through AddHandles and its duplicate-name assert.
	/// </summary>
	private void InitializeStaticAssets()
	{
		_loadingStaticAssets = GameObject.Instantiate(loadingStaticAssetsPrefabs.gameObject).GetComponent<LoadingStaticAssets>();
		_loadingStaticAssets.gameObject.transform.SetParent(this.gameObject.transform);
		_staticHandles = new List<LoadingHandle>();
		_staticBundle = new LoadingBundle("static", 0, 0, LoadingBundle.BundleType.Static, LoadingBundle.BundleLocation.Invalid, 0);
		_staticBundle.state = LoadingBundle.BundleState.Loaded;
		_bundles.Add(_staticBundle);

		foreach(LoadingStaticAssets.AssetEntry asset in _loadingStaticAssets.assets)
		{
			LoadingHandle handle = new LoadingHandle(asset.name, asset.asset, _staticBundle);
			AddHandles(handle);
			_staticHandles.Add(handle);
		}
		Logger.Log(LogCategory.Loading, "LoadingManager.InitializeStaticAssets() settingPath count = {0}", _staticHandles.Count);
	}

	/// <summary>
	/// Returns early if static assets were never set up; otherwise unloads each static handle and
	/// destroys the cloned component.
	/// </summary>
	private void ShutdownStaticAssets()
	{
		if (_staticHandles == null)
		{
			return;
		}

		foreach(LoadingHandle handle in _staticHandles)
		{
			handle.Unload();
		}
		_staticHandles.Clear();
		_staticHandles = null;
		_staticBundle = null;
		Game.Destroy(_loadingStaticAssets);
		_loadingStaticAssets = null;
	}

	/// <summary>
	/// Fires OnShutdown first, so listeners run while bundles and handles still exist. Then it
	/// clears the handle registries, force-shuts every bundle, drops the active download and the
	/// queue, and resets levels and state. Only the bundle-error code also cleans Unity's bundle
	/// cache.
	/// </summary>
	public void Shutdown(UInt16 code)
	{
		Logger.Log(LogCategory.Loading, "LoadingManager::Shutdown({0})", code);
		Utils.Fire(OnShutdown, code);
		ShutdownStaticAssets();

		_typeNameHandleMapping.Clear();
		_handles.Clear();

		foreach(LoadingBundle bundle in _bundles)
		{
			bundle.ForceShutdown();
		}
		_bundles.Clear();
		_levelBundles.Clear();
		_loadingBundle = null;
		if (_loadingBundleWWW != null)
		{
			_loadingBundleWWW.Dispose();
			_loadingBundleWWW = null;
		}
		_requestedBundles.Clear();
		_currentLoadLevel = -1;
		_requestedLoadLevel = -1;

		_state = ManagerState.UnInitialized;

		if (code == Game.ServerDisconnectedEvent.DISCONNECTED_BUNDLE_ERROR)
		{
			Caching.CleanCache();
		}
	}

	/// <summary>
	/// The dynamic flag chooses Dynamic or Static and the embedded flag chooses the location. Asset
	/// types map only from "Sprite", "GameObject" and "TextAsset"; any other name hits the assert.
	/// Sorting _levelBundles at the end lets level scans stop at the first bundle above the wanted
	/// level.
	/// </summary>
	private void LoadFat(LoadingFat fat)
	{
		foreach(LoadingFat.BundleEntry bundleEntry in fat.bundles)
		{
			LoadingBundle.BundleType type = bundleEntry.dynamic ? LoadingBundle.BundleType.Dynamic : LoadingBundle.BundleType.Static;
			LoadingBundle.BundleLocation location = bundleEntry.embedded ? LoadingBundle.BundleLocation.Embedded : LoadingBundle.BundleLocation.Server;
			LoadingBundle bundle = new LoadingBundle(bundleEntry.name, (int)bundleEntry.version, (uint)bundleEntry.crc, type, location, (int)bundleEntry.level);
			_bundles.Add(bundle);
			if (!bundleEntry.dynamic)
			{
				_levelBundles.Add(bundle);
			}
			foreach(LoadingFat.AssetEntry assetEntry in bundleEntry.assets)
			{
				Type type_entry = null;
				if (assetEntry.type == "Sprite")
				{
					type_entry = typeof (Sprite);
				}
				else if (assetEntry.type == "GameObject")
				{
					type_entry = typeof (GameObject);
				}
				else if (assetEntry.type == "TextAsset")
				{
					type_entry = typeof (TextAsset);
				}
	
				LoadingDebug.Assert(type_entry != null, "Type not supported {0}", assetEntry.type);
	
				LoadingHandle handle = new LoadingHandle(assetEntry.name, type_entry, bundle);
				AddHandles(handle);
			}
		}
		_levelBundles.Sort ((l,r) => l.loadLevel.CompareTo(r.loadLevel));
	}


	/// <summary>
	/// Level requests and downloads advance before the settings and fat states are polled, so
	/// bundles from a fat parsed in this frame are first requested in the next frame.
	/// </summary>
	private void Update()
	{
		if (_state == ManagerState.UnInitialized)
		{
			return;
		}

		if (Game.instance != null && Game.instance.user != null)
		{
			RequestBundleLevel((int)Game.instance.user.Level);
		}

		UpdateLoadLevel();
		UpdateLoadBundle();

		if (OnUpdateHandleAsyncLoading != null)
		{
			OnUpdateHandleAsyncLoading.Invoke();
		}

		if (_state == ManagerState.LoadingSettings)
		{
			if (_settingsWWW.error != null)
			{
				Logger.Log(LogCategory.Loading, "LoadingManager settingsWWW.error = {0}", _settingsWWW.error);
				_settingsWWW.Dispose();
				_settingsWWW = null;
				Shutdown (Game.ServerDisconnectedEvent.DISCONNECTED_SETTING_FILE_ERROR);
			}
			else if (_settingsWWW.isDone)
			{
				_loadingSetting = JsonSerializer.Deserialize<LoadingSetting>(_settingsWWW.text);

				// Only when the client still points at its default address does it switch to the
				// server named in settings. Any other address is kept.
				if (Game.instance.serverAddress == Game.WS_GAME_SERVER)
				{
					Logger.Log(LogCategory.Loading, "LoadingManager : set server address to {0}", _loadingSetting.server);
					Game.instance.serverAddress = _loadingSetting.server;
				}

				// The fat bundle and handle must be registered before LoadAsync, which finds the
				// handle by name and type through GetHandle; a missing handle would fail at once.
				LoadingBundle.BundleLocation location = LoadingBundle.BundleLocation.Server;
				if (!Bootstrap.instance.buildSettings.IsSupportBundleUpdate(target))
				{
					location = LoadingBundle.BundleLocation.Embedded;
				}

				var fatName = GetFatFileName(_loadingQuality);
				LoadingBundle fatBundle = new LoadingBundle(fatName, 0, 0, LoadingBundle.BundleType.Static, location, 0);
				_bundles.Add(fatBundle);
				LoadingHandle handle = new LoadingHandle(fatName, typeof(TextAsset), fatBundle);
				AddHandles(handle);
				
				_fatRefence = new LoadingReference();
				_fatRefence.LoadAsync(fatName, typeof(TextAsset));
				
				_state = ManagerState.LoadingFat;
				_settingsWWW.Dispose();
				_settingsWWW = null;
			}
		}
		else if (_state == ManagerState.LoadingFat)
		{
			// Neither loaded nor loading means the reference has dropped its handle, as
			// LoadingReference does after a failed async result, so that case counts as a fat
			// error.
			if (_fatRefence.isLoaded)
			{
				TextAsset fatText = _fatRefence.asset as TextAsset;
				LoadingFat fat = LoadingFat.Load(fatText.text);
				LoadFat(fat);
				_fatRefence.Dispose();
				_fatRefence = null;
				_state = ManagerState.Initialized;
			}
			else if (!_fatRefence.isLoading)
			{
				_fatRefence = null;
				Shutdown (Game.ServerDisconnectedEvent.DISCONNECTED_FAT_ERROR);
			}
		}

		if (IsLoadingStaticData())
		{
			UpdateLoadStaticData();
		}
	}

	/// <summary>
	/// Registers a separate static-data bundle holding two TextAsset handles, the data and its hash
	/// file, and starts async loads of both. UpdateLoadStaticData polls them from Update, and
	/// GetBundlePath may swap the version in this bundle's server path.
	/// </summary>
	public void LoadStaticData(string serverVersion)
	{
		Debug.Assert(_staticData == null);

		_staticDataLoaded = false;
		if (_staticData == null)
		{
			LoadingBundle.BundleLocation location = LoadingBundle.BundleLocation.Server;
			if (!Bootstrap.instance.buildSettings.IsSupportBundleUpdate(target))
			{
				location = LoadingBundle.BundleLocation.Embedded;
			}
			_staticDataBundle = new LoadingBundle(LoadingManager.GetStaticDataFileName(), 0, 0, LoadingBundle.BundleType.Static, location, 0);
			_bundles.Add(_staticDataBundle);
			LoadingHandle staticDataHandle = new LoadingHandle(LoadingManager.GetStaticDataFileName(), typeof(TextAsset), _staticDataBundle);
			AddHandles(staticDataHandle);

			LoadingHandle hashHandle = new LoadingHandle(LoadingManager.GetStaticDataFileNameHash(), typeof(TextAsset), _staticDataBundle);
			AddHandles(hashHandle);
			
			_staticDataHash = new LoadingReference();
			_staticDataHash.LoadAsync(LoadingManager.GetStaticDataFileNameHash(), typeof(TextAsset));

			_staticData = new LoadingReference();
			_staticData.LoadAsync(LoadingManager.GetStaticDataFileName(), typeof(TextAsset));
		}
	}

	/// <summary>
	/// When both assets are in, the hash file's "codeHash" entry is compared with a fixed string: a
	/// match hands the data to the game, a mismatch shuts down with the code-CRC error. If neither
	/// is still loading and they are not both loaded, the load failed.
	/// </summary>
	public void UpdateLoadStaticData()
	{
		if (_staticData.isLoaded && _staticDataHash.isLoaded)
		{
			Dictionary<string, object> dictHash = JsonSerializer.Deserialize<Dictionary<string, object>>(_staticDataHash.GetAsset<TextAsset>().text);
			if (dictHash["codeHash"] as string == "d7b37183ba75e3470904e445f7f70148")
			{
				Game.instance.LoadStaticData(_staticData);
			 	// The data reference is handed over before the release, which unloads it and nulls
			 	// the field.
			 	ReleaseLoadStaticDataResources();
				// Set after the release, because ReleaseLoadStaticDataResources clears this flag.
				_staticDataLoaded = true;
			}
			else
			{
				ReleaseLoadStaticDataResources();
				Shutdown(Game.ServerDisconnectedEvent.DISCONNECTED_STATIC_DATA_CODE_CRC_ERROR);
			}
		}
		else if (!_staticData.isLoading && !_staticDataHash.isLoading)
		{
			ReleaseLoadStaticDataResources();
			Shutdown(Game.ServerDisconnectedEvent.DISCONNECTED_STATIC_DATA_ERROR);
		}
	}

	private void ReleaseLoadStaticDataResources()
	{
	 	_staticDataLoaded = false;
		if (_staticData != null)
		{
			RemoveHandle(_staticData.handle);
			_staticData.Unload();
			_staticData = null;
		}
		if (_staticDataHash != null)
		{
			RemoveHandle(_staticDataHash.handle);
			_staticDataHash.Unload();
			_staticDataHash = null;
		}
		if (_staticDataBundle != null)
		{
			_staticDataBundle.ForceShutdown();
			_bundles.Remove(_staticDataBundle);
			_levelBundles.Remove(_staticDataBundle);
			_staticDataBundle = null;
		}
	}

	public bool IsStaticDataLoaded()
	{
		return _staticDataLoaded;
	}

	public bool IsLoadingStaticData()
	{
		return _staticData != null && _staticDataHash != null;
	}

	/// <summary>
	/// The inner map for a type is made when the first handle of that type arrives; names need to
	/// be unique only within one type, and Dictionary.Add also throws on a repeat.
	/// </summary>
	internal void AddHandles(LoadingHandle handle)
	{
		Dictionary<string, LoadingHandle> nameHandleMapping;
		if (!_typeNameHandleMapping.TryGetValue(handle.type, out nameHandleMapping))
		{
			nameHandleMapping = new Dictionary<string, LoadingHandle>();
			_typeNameHandleMapping.Add(handle.type, nameHandleMapping);
		}
		LoadingDebug.Assert(!nameHandleMapping.ContainsKey(handle.name), "duplicated asset name: {0}", handle.name);
		nameHandleMapping.Add(handle.name, handle);
		_handles.Add(handle);
	}
	
	internal void RemoveHandle(LoadingHandle handle)
	{
		if (handle != null)
		{
			Dictionary<string, LoadingHandle> nameHandleMapping;
			if (_typeNameHandleMapping.TryGetValue(handle.type, out nameHandleMapping))
			{
				nameHandleMapping.Remove(handle.name);
			}
			_handles.Remove(handle);
		}
	}
	
	internal LoadingHandle GetHandle(string name, Type type)
	{
		Dictionary<string, LoadingHandle> nameHandleMapping = null;
		if (!_typeNameHandleMapping.TryGetValue(type, out nameHandleMapping))
		{
			return null;
		}
		LoadingHandle handle = null;
		nameHandleMapping.TryGetValue(name, out handle);
		return handle;
	}

	public bool AssetExist(string name, Type type)
	{
		var handle = GetHandle(name, type);
		return (handle != null);
	}

	internal void AddBundleToLoad(LoadingBundle bundle)
	{
		_requestedBundles.Add(bundle);
	}


	public bool AllRequestedBundleLoaded()
	{
		return _requestedBundles.Count == 0 && _loadingBundle == null;
	}

	public int GetLoadingBundlesCount()
	{
		if (_loadingBundle == null)
		{
			return _requestedBundles.Count;
		}
		return (_requestedBundles.Count + 1);
	}

	private LoadingBundle GetNextBundleToLoad()
	{
		LoadingBundle nextBundle = null;
		if (_requestedBundles.Count != 0)
		{
			nextBundle = _requestedBundles[0];
			_requestedBundles.RemoveAt(0);
		}
		return nextBundle;
	}

	/// <summary>
	/// For the static-data bundle only, when a server version is known and neither side is a dev
	/// build, each occurrence of the client version in the path, with dots turned into dashes, is
	/// replaced by the server's: client X.Y with server X.Z turns "X-Y" into "X-Z".
	/// </summary>
	private string GetBundlePath(LoadingBundle bundle)
	{
		if(bundle.location == LoadingBundle.BundleLocation.Server)
		{
			string serverBundlePath = string.Format("{0}{1}", _serverBundlesPath, bundle.name);
	
			// if server version is different than client, it could mean that the dev version of client is running on the production server
			// check for this special case by comparing the client and server versions
			if (bundle == _staticDataBundle && 
					Game.instance.ServerVersion != null && 
					!Bootstrap.instance.buildSettings.IsDevVersion() && 
					!Game.instance.ServerIsDevVersion)
			{
				string clientVersion = Bootstrap.instance.buildSettings.GetVersion().Replace('.', '-');
				string serverVersion = Game.instance.ServerVersion.Replace('.', '-');
				if (clientVersion != serverVersion)
				{
					serverBundlePath = serverBundlePath.Replace(clientVersion, serverVersion);
				}
			}
			return serverBundlePath;
		}
		else
		{
			return string.Format("{0}{1}", _embeddedBundlesPath, bundle.name);
		}
	}

	/// <summary>
	/// Acts only when the asset is registered and its bundle is Unloaded; the reference is added
	/// with no owner.
	/// </summary>
	public void ForceLoadAssetBundle(string name, Type type)
	{
		LoadingHandle handle = LoadingManager.instance.GetHandle(name, type);
		if (handle != null && handle.bundle.state == LoadingBundle.BundleState.Unloaded)
		{
			handle.bundle.IncrementRefCount(null);
			handle.bundle.LoadBundleAsync();
		}
	}

	/// <summary>
	/// Returns true only when the level is already reached. Otherwise it records the level and
	/// starts every Unloaded level bundle at or below it: with bundles at levels 1, 3 and 7, a
	/// request for 5 starts 1 and 3. A lower request can replace a higher pending one.
	/// </summary>
	public bool RequestBundleLevel(int level)
	{
		if (level <= _currentLoadLevel)
		{
			return true;
		}

		_requestedLoadLevel = level;

		foreach(LoadingBundle bundle in _levelBundles)
		{
			if (bundle.loadLevel <= _requestedLoadLevel)
			{
				if (bundle.state == LoadingBundle.BundleState.Unloaded)
				{
					bundle.IncrementRefCount(null);
					bundle.LoadBundleAsync();
				}
			}
			else
			{
				break;
			}
		}
		return false;
	}

	/// <summary>
	/// Raises the current level only when every level bundle at or below the request is Loaded,
	/// then fires the event; with no such bundles it moves up at once.
	/// </summary>
	private void UpdateLoadLevel()
	{
		if (_state == ManagerState.Initialized && _requestedLoadLevel != _currentLoadLevel)
		{
			bool levelIncreased = true;
			foreach(LoadingBundle bundle in _levelBundles)
			{
				if (bundle.loadLevel <= _requestedLoadLevel)
				{
					if (bundle.state != LoadingBundle.BundleState.Loaded)
					{
						levelIncreased = false;
						break;
					}
				}
				else
				{
					break;
				}
			}
	
			if (levelIncreased)
			{
				_currentLoadLevel = _requestedLoadLevel;
				Utils.Fire(OnCurrentLoadedLevelChanged);
			}
		}
	}

	public bool IsBundleLevelLoaded()
	{
		return _currentLoadLevel == _requestedLoadLevel;
	}

	/// <summary>
	/// A bundle with a nonzero crc goes through Unity's versioned cache; one with crc 0, such as
	/// the fat or static-data bundle, is fetched directly. A finished download moves straight on to
	/// the next queued bundle in the same frame, while one still in progress ends the loop.
	/// </summary>
	private void UpdateLoadBundle()
	{
		if (_loadingBundle == null)
		{
			_loadingBundle = GetNextBundleToLoad();
		}

		while (_loadingBundle != null)
		{
			if (_loadingBundleWWW == null)
			{
				_loadingBundle.path = GetBundlePath(_loadingBundle);
				if (_loadingBundle.crc != 0)
				{
					_loadingBundleWWW = WWW.LoadFromCacheOrDownload(_loadingBundle.path, _loadingBundle.version, _loadingBundle.crc);
				}
				else
				{
					_loadingBundleWWW = new WWW(_loadingBundle.path);
				}
			}
			// Shutdown clears _loadingBundle, which is what ends the loop after an error.
			if (_loadingBundleWWW.error != null)
			{
				_loadingBundle.OnLoadError(_loadingBundleWWW.error);
				_loadingBundleWWW = null;
				Shutdown (Game.ServerDisconnectedEvent.DISCONNECTED_BUNDLE_ERROR);
			}
			else if (_loadingBundleWWW.isDone)
			{
				if (null != _loadingBundleWWW.assetBundle)
				{
					_loadingBundle.OnLoaded(_loadingBundleWWW.assetBundle);
				}
				else
				{
					// A finished download without an asset bundle is reported to that bundle only;
					// the queue moves on without Shutdown.
					_loadingBundle.OnLoadError("assetBundle is null");
				}

				_loadingBundleWWW.Dispose();
				_loadingBundleWWW = null;
				_loadingBundle = GetNextBundleToLoad();
			}
			else
			{
				break;
			}
		}
	}
}
}
