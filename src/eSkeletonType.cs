namespace Bellanor
{
	/// <summary>
	/// Which of a character's two Spine skeletons shows: facing the camera or turned away.
	/// </summary>
	public enum eSkeletonType
	{
		eInvalid,
		eFront,
		eBack,
	}
}
