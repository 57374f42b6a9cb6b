namespace Bellanor
{
	/// <summary>
	/// Easing curves of Tweener (see Tweener.GetEasingFunction).
	/// </summary>
	public enum TweenerEasing
	{
		Linear,
		ExpoIn,
		ExpoOut,
		ExpoInOut,
		QuadEaseOut,
		CubicEaseOut,
	}
}
