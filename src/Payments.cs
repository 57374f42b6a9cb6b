using System;
using System.Collections;
using System.Collections.Generic;
using Facebook;
using UnityEngine;

namespace Bellanor
{
   public class Payments
   {
     public Payments()
     {
       isInitializing = false;
       isEnabled = false;
     }
     
     private ServerCommand _cmd;
     public bool isInitializing  { get; set; }
     public bool isEnabled       { get; set; }
     
     //----------------------------------------------------------------------
     public Action<String> onConsume;
     public Action onCancel;

     //----------------------------------------------------------------------
     public void Initialize()
     {
       if(!isInitializing)
       {
   		 Logger.Log(LogCategory.Payment, "Initializing payments system" );
         isInitializing = true;
         _cmd = new ServerCommand();

         // GooglePlay services
         GoogleIABManager.billingSupportedEvent          += onBillingEnabled;
         GoogleIABManager.billingNotSupportedEvent       += onBillingDisabled;
         GoogleIABManager.purchaseCompleteAwaitingVerificationEvent += onPurchaseVerify;
         GoogleIABManager.purchaseSucceededEvent         += onPurchaseCompleted;
         GoogleIABManager.purchaseFailedEvent            += onPurchaseFailed;
         GoogleIABManager.consumePurchaseSucceededEvent  += onConsumptionCompleted;
         GoogleIABManager.consumePurchaseFailedEvent     += onConsumptionFailed;
         GoogleIABManager.queryInventorySucceededEvent   += onQuerySucceeded;
         GoogleIABManager.queryInventoryFailedEvent      += onQueryFailed;
         string key = "GOOGLE_PLAY_PUBLIC_KEY_PLACEHOLDER";
         GoogleIAB.init(key);
       }
     }

     public void Purchase(string id)
     {
	   Logger.Log(LogCategory.Payment, "Purchase: {0}", id );

       if(isEnabled)
       {
   		 AppsFlyerWrapper.TrackCheckout( id, GetUsdCostString( id ) );

		  #if UNITY_EDITOR
		    // Loopback into the payment system
		    Consume( id );
		   #else
   		  Logger.Log(LogCategory.Payment, "GoogleIABPurchase: id = {0}", id );
		  GoogleIAB.purchaseProduct(id);
		   #endif
		}
      }

      private void FacebookPurchase( string id )
      {
		Logger.Log( LogCategory.Payment, "FacebookPurchase: id = {0}", id );

		string url = Game.instance.serverAddress.Replace("wss://", "https://");
		FB.Canvas.Pay( String.Format( url + "/facebook/products/{0}", id  ), "purchaseItem", 1, 1, 1, null, null, null, (FBResult result) => {
		  string errorMessage = String.Empty;
		  if (result.Error != null)
		  {
			errorMessage = Game.instance.text.GetText("purchase_error") + ": " + result.Error;
		  }
		  else if( result.Text != null )
		  {
			IDictionary json = MiniJSON.Json.Deserialize( result.Text ) as IDictionary;
			if( json != null && json.Contains("error_code") )
			{
			  long errorCode = (long) json["error_code"];
			  switch( errorCode )
			  {
			  case 1383010:
				Utils.Fire( onCancel );
				break;
			  default :
				errorMessage = Game.instance.text.GetText("purchase_error") + ": " + errorCode.ToString();
				break;
			  }
			}
			else
			{
			  Logger.Log(LogCategory.Payment, "FacebookPurchase consume: id = {0}", id );
			  Consume(id, string.Empty );
			}
		  }

		  if( !string.IsNullOrEmpty(errorMessage) )
		  {
			Logger.Log(LogCategory.Payment, "FacebookPurchase error: '{0}'", errorMessage );
			PopupUtils.OkPopupShow("Shop Heroes", errorMessage );
		  }
		});
	  }

      private void KongregatePurchase( string id )
      {
		Logger.Log( LogCategory.Payment, "KongregatePurchase: id = {0}", id );
		Bootstrap.instance.kongregatePaymentResult += onKongUnityPurchase;
		Application.ExternalCall("doKongPurchase", id);
	  }
	  
	  void onKongUnityPurchase( bool success, string id )
	  {
		Bootstrap.instance.kongregatePaymentResult -= onKongUnityPurchase;

		if( success )
		  Consume(id, string.Empty);
		else
		  Utils.Fire(onCancel);
	  }

      //----------------------------------------------------------------------
      public void Consume( string id, string transaction_id="" )
      {
        if(isEnabled)
        {
		  Logger.Log( LogCategory.Profiler, "Consume id = {0} transaction_id = {1}", id, transaction_id );

  		  AppsFlyerWrapper.TrackPurchase( id, GetUsdCostString( id ) );
		  GoogleIAB.consumeProduct(id);
		  
		  Utils.Fire( onConsume, id );
        }
      }
	  
	  //----------------------------------------------------------------------
	  List<GoogleSkuInfo> _googleIABSkus = null;
	  
	  public string GetFormattedPrice( string id, string defaultPrice )
	  {
		if( isEnabled && _googleIABSkus != null )
		{
		  GoogleSkuInfo sku = null;
		  foreach( GoogleSkuInfo skuItr in _googleIABSkus )
		  {
			if( skuItr != null && skuItr.productId == id )
			{
			  sku = skuItr;
			  break;
			}
		  }
		  
		  if( sku != null )
		  {
			return sku.price;
		  }
		}
		
		return defaultPrice;
	  }

      //----------------------------------------------------------------------
      private void onBillingEnabled()
      {
        isEnabled = true;
		
		List<String> skus = new List<string>();
		skus.AddRange( Game.instance.data.gemPackages.Keys );
		skus.AddRange( Game.instance.data.starterPackages.Keys );
		
		GoogleIAB.queryInventory( skus.ToArray() );
      }

      private void onBillingDisabled( string message )
      {
        isEnabled = false;
      }

      private void onQuerySucceeded( List<GooglePurchase> purchases, List<GoogleSkuInfo> skus )
      {
		_googleIABSkus = skus;
		
		foreach( GooglePurchase p in purchases )
		{
		  _cmd.Send( "command", "VerifyGooglePlayReceipt",
			  "json", p.originalJson,
			  "signature", p.signature,
			  "payload", p.developerPayload );
		}
      }

      private void onQueryFailed( string message )
      {
      }

      //----------------------------------------------------------------------
      private void onPurchaseVerify( string data, string signature )
      {
      }

      private void onPurchaseCompleted( GooglePurchase p )
      {
        _cmd.Send( "command", "VerifyGooglePlayReceipt",
            "json", p.originalJson,
            "signature", p.signature,
            "payload", p.developerPayload );
      }

      private void onPurchaseFailed( string message, int code )
      {
        Utils.Fire( onCancel );
      }

      private void onConsumptionCompleted( GooglePurchase p )
      {
      }

      private void onConsumptionFailed( string message )
      {
      }
	  
	  //----------------------------------------------------------------------
	  static string GetUsdCostString( string id )
	  {
		if( Game.instance.data.starterPackages.ContainsKey(id) )
		{
		  StarterPackageData info = Game.instance.data.starterPackages[id];
		  return info.usd;
		}
		else if( Game.instance.data.gemPackages.ContainsKey(id) )
		{
		  GemPackageData info = Game.instance.data.gemPackages[id];
		  return info.usd;
		}
		
		return "0";
	  }
  }
}
