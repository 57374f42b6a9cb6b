// Stand-in for the AppsFlyer SDK (AppsFlyer): only what src/ calls. Attribution is a no-op that logs.
using System.Collections.Generic;
using UnityEngine;

public static class AppsFlyer
{
	public static void setAppsFlyerKey(string key)
	{
		Debug.Log("AppsFlyer.setAppsFlyerKey");
	}

	public static void setAppID(string appID)
	{
		Debug.Log("AppsFlyer.setAppID " + appID);
	}

	public static void trackAppLaunch()
	{
		Debug.Log("AppsFlyer.trackAppLaunch");
	}

	public static void setCustomerUserID(string id)
	{
		Debug.Log("AppsFlyer.setCustomerUserID " + id);
	}

	public static void trackRichEvent(string eventName, Dictionary<string, string> eventValues)
	{
		Debug.Log("AppsFlyer.trackRichEvent " + eventName);
	}
}
