namespace Bellanor
{
	/// <summary>
	/// Outcome of an async asset load, passed to LoadingReference.OnAsyncResult. Callers spell
	/// success several ways; Success, SUCCESS and OK are the same value as Loaded.
	/// </summary>
	public enum LoadResult
	{
		Loaded,
		LoadError,
		InvalidAsset,
		Success = Loaded,
		SUCCESS = Loaded,
		OK = Loaded,
	}
}
