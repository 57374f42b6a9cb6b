namespace Bellanor
{
	/// <summary>
	/// What a character's looping animation is doing; eOther for anything but idle or walking.
	/// </summary>
	public enum eAnimState
	{
		eOther,
		eIdle,
		eWalking,
	}
}
