// Stand-in for the GameAnalytics SDK (namespace GA: API, GA_Error, SettingsGA): only what src/ calls. Nothing is sent; calls are logged.
using UnityEngine;

namespace GA
{
	public static class SettingsGA
	{
		public static string Build { get; set; }

		public static void SetCustomUserID(string customID)
		{
			Debug.Log("GA.SettingsGA.SetCustomUserID " + customID);
		}
	}

	public static class GA_Error
	{
		public enum SeverityType
		{
			error,
		}
	}

	public static class API
	{
		public static class GenericInfo
		{
			public static void SetSessionUUID(string sessionUUID)
			{
				Debug.Log("GA.API.GenericInfo.SetSessionUUID");
			}
		}

		public static class Design
		{
			public static void NewEvent(string eventName, float eventValue)
			{
				Debug.Log("GA.API.Design.NewEvent " + eventName + " " + eventValue);
			}
		}

		public static class Error
		{
			public static void NewErrorEvent(GA_Error.SeverityType severity, string message)
			{
				Debug.Log("GA.API.Error.NewErrorEvent " + severity + " " + message);
			}
		}
	}
}
