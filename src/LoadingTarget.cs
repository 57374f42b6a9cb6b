namespace Bellanor
{
	/// <summary>
	/// Bundle platform; its name is the folder in bundle paths (".../web/high/...").
	/// </summary>
	public enum LoadingTarget
	{
		android,
		ios,
		win,
		web,
	}
}
