// Stand-in for the Prime31 plugins (Google IAB billing, Google Play Game Services, Google Cloud Messaging): only what src/ calls.
using System;
using System.Collections.Generic;

// Billing is not supported: init answers billingNotSupportedEvent and a purchase answers purchaseFailedEvent.
// Nothing is ever bought, unless a test sets GoogleIAB.testCompletePurchase (nothing in the stand-ins or src/ sets it).
public static class GoogleIAB
{
	// Test hook: when a test sets it, billing reports supported and a purchase of a product id completes
	// with the GooglePurchase it returns (null: the purchase fails).
	public static Func<string, GooglePurchase> testCompletePurchase;

	const string NotSupported = "billing is not supported";

	public static void init(string publicKey)
	{
		UnityEngine.Debug.Log("GoogleIAB.init");
		// The answer event fires at once, inside this call and before it returns, whereas the
		// Prime31 plugin answers later through a native callback; handlers must therefore be
		// subscribed before init is called.
		if (testCompletePurchase != null) GoogleIABManager.BillingSupported();
		else GoogleIABManager.BillingNotSupported(NotSupported);
	}

	public static void queryInventory(string[] skus)
	{
		UnityEngine.Debug.Log("GoogleIAB.queryInventory");
		if (testCompletePurchase != null) GoogleIABManager.QueryInventorySucceeded(new List<GooglePurchase>(), new List<GoogleSkuInfo>());
		else GoogleIABManager.QueryInventoryFailed(NotSupported);
	}

	public static void purchaseProduct(string sku)
	{
		UnityEngine.Debug.Log("GoogleIAB.purchaseProduct " + sku);
		var purchase = testCompletePurchase != null ? testCompletePurchase(sku) : null;
		if (purchase != null) GoogleIABManager.PurchaseSucceeded(purchase);
		else GoogleIABManager.PurchaseFailed(testCompletePurchase != null ? "purchase refused" : NotSupported, -1);
	}

	public static void consumeProduct(string sku)
	{
		UnityEngine.Debug.Log("GoogleIAB.consumeProduct " + sku);
		GoogleIABManager.ConsumePurchaseFailed(testCompletePurchase != null ? "nothing to consume" : NotSupported);
	}
}

public static class GoogleIABManager
{
	public static event Action billingSupportedEvent;
	public static event Action<string> billingNotSupportedEvent;
	public static event Action<List<GooglePurchase>, List<GoogleSkuInfo>> queryInventorySucceededEvent;
	public static event Action<string> queryInventoryFailedEvent;
	public static event Action<string, string> purchaseCompleteAwaitingVerificationEvent;
	public static event Action<GooglePurchase> purchaseSucceededEvent;
	public static event Action<string, int> purchaseFailedEvent;
	public static event Action<GooglePurchase> consumePurchaseSucceededEvent;
	public static event Action<string> consumePurchaseFailedEvent;

	internal static void BillingSupported() { if (billingSupportedEvent != null) billingSupportedEvent(); }
	internal static void BillingNotSupported(string error) { if (billingNotSupportedEvent != null) billingNotSupportedEvent(error); }
	internal static void QueryInventorySucceeded(List<GooglePurchase> purchases, List<GoogleSkuInfo> skus) { if (queryInventorySucceededEvent != null) queryInventorySucceededEvent(purchases, skus); }
	internal static void QueryInventoryFailed(string error) { if (queryInventoryFailedEvent != null) queryInventoryFailedEvent(error); }
	internal static void PurchaseSucceeded(GooglePurchase purchase) { if (purchaseSucceededEvent != null) purchaseSucceededEvent(purchase); }
	internal static void PurchaseFailed(string error, int response) { if (purchaseFailedEvent != null) purchaseFailedEvent(error, response); }
	internal static void ConsumePurchaseFailed(string error) { if (consumePurchaseFailedEvent != null) consumePurchaseFailedEvent(error); }
}

public class GooglePurchase
{
	public string originalJson;
	public string signature;
	public string developerPayload;
}

public class GoogleSkuInfo
{
	public string productId;
	public string price;
}

namespace Prime31
{
	public class GPGPlayerInfo
	{
		public string name;
		public string playerId;
	}

	public static class GPGManager
	{
		public static event Action<string> authenticationSucceededEvent;
		public static event Action<string> authenticationFailedEvent;

		internal static void AuthenticationFailed(string error)
		{
			if (authenticationFailedEvent != null) authenticationFailedEvent(error);
		}
	}

	// Google Play sign-in refuses: nobody is signed in and every authentication fails.
	public static class PlayGameServices
	{
		const string NotAvailable = "Google Play Game Services are not available";

		/// <summary>
		/// This is fixed to false here, whereas the plugin reports the real sign-in state, so code
		/// guarded by a signed-in check never runs.
		/// </summary>
		public static bool isSignedIn() { return false; }

		public static GPGPlayerInfo getLocalPlayerInfo() { return null; }

		public static string getAuthToken(string scope) { return null; }

		public static void authenticate()
		{
			UnityEngine.Debug.Log("PlayGameServices.authenticate: " + NotAvailable);
			GPGManager.AuthenticationFailed(NotAvailable);
		}

		public static void attemptSilentAuthentication()
		{
			UnityEngine.Debug.Log("PlayGameServices.attemptSilentAuthentication: " + NotAvailable);
			GPGManager.AuthenticationFailed(NotAvailable);
		}

		public static void signOut()
		{
		}
	}

	public static class GoogleCloudMessagingManager
	{
		public static event Action<string> registrationSucceededEvent;
		public static event Action<string> registrationFailedEvent;
		public static event Action<Dictionary<string, object>> notificationReceivedEvent;

		internal static void RegistrationSucceeded(string registrationId)
		{
			if (registrationSucceededEvent != null) registrationSucceededEvent(registrationId);
		}
	}

	// The push service stand-in: registration succeeds with a registration id made here; no notification ever arrives.
	public static class GoogleCloudMessaging
	{
		static string _registrationId;

		public static void register(string gcmSenderId)
		{
			// The sender id is ignored and no service is contacted. The id is made once and kept
			// in a static field, so every later register call succeeds at once with the same id.
			if (_registrationId == null) _registrationId = "local-" + Guid.NewGuid().ToString("N");
			UnityEngine.Debug.Log("GoogleCloudMessaging.register: " + _registrationId);
			GoogleCloudMessagingManager.RegistrationSucceeded(_registrationId);
		}

		/// <summary>
		/// This does nothing here, so notificationReceivedEvent never fires.
		/// </summary>
		public static void checkForNotifications()
		{
		}
	}
}
