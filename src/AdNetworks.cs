namespace Bellanor
{
	/// <summary>
	/// Free-gems offers of an ad service. No ad service is available here, so the offers stay
	/// disabled: isEnabled is false and ShowFreeOffers only logs.
	/// </summary>
	public class AdNetworks
	{
		public bool isEnabled { get; private set; }

		public void Initialize()
		{
			isEnabled = false;
			UnityEngine.Debug.Log("AdNetworks: no ad service available, free offers disabled");
		}

		public void ShowFreeOffers()
		{
			UnityEngine.Debug.Log("AdNetworks: no free offers available");
		}
	}
}
