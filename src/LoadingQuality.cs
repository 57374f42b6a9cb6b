namespace Bellanor
{
	/// <summary>
	/// Asset quality; its name is the folder in bundle paths and the prefix of the FAT name
	/// ("high_bundlefat").
	/// </summary>
	public enum LoadingQuality
	{
		high,
	}
}
