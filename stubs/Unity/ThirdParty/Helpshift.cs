// Stand-in for the Helpshift SDK (Helpshift.HelpshiftSdk, HSMiniJSON.Json): only what src/ calls. The help desk is a no-op that logs.
using System.Collections.Generic;
using UnityEngine;

namespace Helpshift
{
	public class HelpshiftSdk
	{
		static HelpshiftSdk _instance;

		public static HelpshiftSdk getInstance()
		{
			if (_instance == null) _instance = new HelpshiftSdk();
			return _instance;
		}

		public void install()
		{
			Debug.Log("Helpshift.install");
		}

		public void setUserIdentifier(string identifier)
		{
			Debug.Log("Helpshift.setUserIdentifier " + identifier);
		}

		/// <summary>
		/// This stub only logs, unlike the Helpshift SDK, whose showFAQs and showConversation open
		/// its help screens; nothing appears here.
		/// </summary>
		public void showFAQs()
		{
			Debug.Log("Helpshift.showFAQs: the help desk is not available");
		}

		public void showConversation()
		{
			Debug.Log("Helpshift.showConversation: the help desk is not available");
		}

		public void showAlertToRateAppWithURL(string url)
		{
			Debug.Log("Helpshift.showAlertToRateAppWithURL " + url);
		}

		public void updateMetaData(Dictionary<string, object> metaData)
		{
			Debug.Log("Helpshift.updateMetaData (" + metaData.Count + " entries)");
		}
	}
}

namespace HSMiniJSON
{
	public static class Json
	{
		public static object Deserialize(string json)
		{
			return MiniJSON.Json.Deserialize(json);
		}
	}
}
