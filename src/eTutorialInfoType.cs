namespace Bellanor
{
	/// <summary>
	/// How a tutorial step shows: a highlight only, or an info bubble with a character on the left
	/// or right.
	/// </summary>
	public enum eTutorialInfoType
	{
		Highlight,
		InfoLeft,
		InfoLeftLowBubble,
		InfoRight,
		InfoRightBarman,
		InfoRightCarpenter,
	}
}
