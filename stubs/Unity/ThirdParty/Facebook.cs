// Stand-in for the Facebook SDK (FB, FBResult, FacebookDelegate, HttpMethod): only what src/ calls. Facebook refuses: nothing initializes or signs in.
using System;
using System.Collections.Generic;

namespace Facebook
{
	public delegate void FacebookDelegate(FBResult result);

	public enum HttpMethod
	{
		GET,
		DELETE,
	}

	public class FBResult
	{
		public FBResult(string text, string error)
		{
			Text = text;
			Error = error;
		}

		public string Text { get; }
		public string Error { get; }

		public override string ToString()
		{
			return Error ?? Text;
		}
	}

	// Every call answers at once: Init leaves the SDK uninitialized, the others answer with an error.
	public static class FB
	{
		const string NotAvailable = "Facebook is not available";

		public static bool IsInitialized { get { return false; } }
		public static bool IsLoggedIn { get { return false; } }
		public static string AccessToken { get { return string.Empty; } }

		public static void Init(Action onInitComplete)
		{
			UnityEngine.Debug.Log("FB.Init: Facebook is not available");
			if (onInitComplete != null) onInitComplete();
		}

		public static void Login(string scope, FacebookDelegate callback)
		{
			Answer("FB.Login", callback);
		}

		public static void Logout()
		{
			UnityEngine.Debug.Log("FB.Logout");
		}

		public static void API(string query, HttpMethod method, FacebookDelegate callback)
		{
			Answer("FB.API " + method + " " + query, callback);
		}

		public static void AppRequest(string message, string actionType = null, string objectId = null, List<object> filters = null,
			List<string> excludeIds = null, int? maxRecipients = null, string data = "", string title = "", FacebookDelegate callback = null)
		{
			Answer("FB.AppRequest", callback);
		}

		public static class Canvas
		{
			public static void Pay(string product, string action = "purchaseitem", int quantity = 1, int? quantityMin = null,
				int? quantityMax = null, string requestId = null, string pricepointId = null, string testCurrency = null,
				FacebookDelegate callback = null)
			{
				Answer("FB.Canvas.Pay " + product, callback);
			}
		}

		static void Answer(string call, FacebookDelegate callback)
		{
			UnityEngine.Debug.Log(call + ": " + NotAvailable);
			if (callback != null) callback(new FBResult(null, NotAvailable));
		}
	}
}

namespace Facebook.Unity
{
	// Named by the alias `using FB = Facebook.Unity.FB;` in src/; nothing is called on it.
	public static class FB
	{
	}
}

namespace IFacebook
{
	// Imported by src/ files; nothing from it is used. The internal marker keeps the namespace in the assembly.
	internal static class NamespaceMarker { }
}
