/*
 * Debug view whose public methods send cheat and test commands to the server through ServerCommand
 * and toggle a few client debug features. The gold, gems, package and raw-cheat methods share one
 * _command and silently skip while it is still in a call, so a second click during a request is
 * dropped. The purchase-verification tests each create their own command and are not blocked by
 * that check. Some cheats also change local user state at once rather than waiting for a server
 * reply.
 */
namespace Bellanor
{
	public class ViewCheats : View
	{
		/// <summary>
		/// Shared by the give and cheat methods; its isInCall flag is what stops them from
		/// overlapping.
		/// </summary>
		private ServerCommand _command = new ServerCommand();
		
		protected override void OnViewInit()
		{
			
		}
		
		protected override void OnViewShutdown()
		{
			
		}
		
		protected override void OnViewShow()
		{
			
		}
		
		protected override void OnViewHide()
		{
			
		}

		public void AddGold(int quantity)
		{
			if(this._command.isInCall)
			{
				return;
			}
			
			// The quantity is formatted into the cheat text; for example 500 becomes
			// give(gold,500).
			this._command.Send(
				"command", "CheatCommand",
				"cheatCommand", string.Format("give(gold,{0})", quantity));	
		}

		public void AddGems(int quantity)
		{
			if(this._command.isInCall)
			{
				return;
			}

			// Set locally before the request is sent; this method never reverts it.
			Game.instance.user.HasBoughtGems.Set(true);
			
			this._command.Send(
				"command", "CheatCommand",
				"cheatCommand", string.Format("give(gems,{0})", quantity));

			// Exactly 3000 gems also marks the offer0 package as consumed locally; any other
			// amount skips this.
			if (quantity == 3000)
			{
				Game.instance.user.OnConsumePackage("offer0");
			}
		}

		public void AddPackage(string name)
		{
			if(this._command.isInCall)
			{
				return;
			}

			this._command.Send(
				"command", "CheatCommand",
				"cheatCommand", string.Format("give({0},1)", name));

			// If the name is a starter package with a non-zero flag, that user flag is set
			// locally; unknown names or flag 0 only send the command.
			if (Game.instance.data.starterPackages.ContainsKey(name))
			{
				var packageData = Game.instance.data.starterPackages[name];
				if(packageData.flag != 0)
					Game.instance.user.Flags.SetFlag(packageData.flag, true);
			}
		}

		public void ExecuteCheat(string cheat)
		{
			if(this._command.isInCall)
			{
				return;
			}
			
			// The cheat text is sent exactly as given, without formatting.
			this._command.Send(
				"command", "CheatCommand",
				"cheatCommand", cheat);	
		}


		public void CloseWindow()
		{
			Game.instance.views.ViewDispose(this);
		}

		/// <summary>
		/// Tries the workshop layout first, then the tavern layout; if neither exists, nothing
		/// happens.
		/// </summary>
		public void ShowNavMesh()
		{
			
			var layoutWorkshop = Game.instance.views.GetLayout<LayoutWorkshop>();
			if(layoutWorkshop != null)
			{
				layoutWorkshop.ViewShop.ActionShowNavMesh();
				return;
			}

			var layout = Game.instance.views.GetLayout<LayoutTavern>();
			if(layout != null)
			{
				layout.Tavern.ActionShowNavMesh();
				return;
			}
		}

		public void ToggleControlsPool()
		{
			// Flips the static ControlPoolEnabled switch on each call.
			Control.ControlPoolEnabled = !Control.ControlPoolEnabled;
		}

		public void ShowHideFps()
		{
			Bootstrap.instance.ToggleDebugDisplayString();
		}

		/// <summary>
		/// Sends a fixed receipt and signature with a null payload on a fresh ServerCommand, so it
		/// runs even during a cheat call; no reply is handled here.
		/// </summary>
		public void TestGooglePlayPurchaseVerification()
		{
			const string json = @"{""orderId"":""12999763169054705758.1323504832724961"",""packageName"":""com.example.shopheroes"",""productId"":""offer1"",""purchaseTime"":1433619214182,""purchaseState"":0,""purchaseToken"":""gmbpnahojbkfakmojmhpdcle.AO-J1OwXVWHcLh3mfwENEbCQmfiR9EMwhBuyjz-sOB4w0Yf5blKjVd-FBOc8jI4dk8aoVzoEHThSJa9z6kU7QdPaN6Q4_5aDtTeXmi8SMrmNIannP74TOckvS6c7o5jmgPjbM5LFxAm8""}";
			const string signature = @"KfQQvvSdcf+gRz9Kg6tAY7c0+jOSDhZaZhrMtxY/1V45i1kiszmyuZVd/lJ8QF/kvyxR/Sy6qeBK3JfPiakADkvGrH1PBeNlSXsCnKZ4PRG8Gf/DZ+EXvFx3mj0YydGPPYj2pX6v09p2pFY2/JGk5eSqR42n2YjGrBnArVyXI/Io3c60mmGL1MvHzeHqcoEPylpC6vjWWPpM1swBlhPAfbtwAIz51kZ/RRJ9FxyH/2No0s+gPfixBWfd9DeSpEli1TAFkW/wAkkjbuZ5BTUu8/pQXE7w4KICOVh2vt50U9BKNeg+HuruJGm33sJpIdALSODXwcNp2VvM0nNbuJJCYw==";

			var command = new ServerCommand();

			command.Send(
				"command", "VerifyGooglePlayReceipt",
				"json", json,
				"signature", signature,
				"payload", null);

		}

		/// <summary>
		/// Sends a fixed encoded receipt through VerifyITunesReceipt on a fresh ServerCommand; no
		/// reply is handled here.
		/// </summary>
		public void TestITunesPurchaseVerification()
		{
			const string json = @"ewoJInNpZ25hdHVyZSIgPSAiQXF1L0R0aUc4bE42YnBpOWdaZTVOQzJxbXFWeGYrRF
VXaTdCNGxlZEVDN1c2cWVkYkhyUjRWaWFuaXFOSTZ1K2QxMDNhMHNMMzV3clMvK3pZZnNjNHEyd3hkOGpXUWtxbnh3NXhYSy9lWjlqWnhUNzc1SjZnSE1rc00xZVA1TlUwVFBkRGVWVlhHSThVZWdlTmJuY0J3ZEtzWjlsSXRjZGZnZ01BMUQ3V3Z4S0FBQURWekNDQTFNd2dnSTdvQU1DQVFJQ0NCdXA0K1BBaG0vTE1BMEdDU3FHU0liM0RRRUJCUVVBTUg4eEN6QUpCZ05WQkFZVEFsVlRNUk13RVFZRFZRUUtEQXBCY0hCc1pTQkpibU11TVNZd0pBWURWUVFMREIxQmNIQnNaU0JEWlhKMGFXWnBZMkYwYVc5dUlFRjFkR2h2Y21sMGVURXpNREVHQTFVRUF3d3FRWEJ3YkdVZ2FWUjFibVZ6SUZOMGIzSmxJRU5sY25ScFptbGpZWFJwYjI0Z1FYVjBhRzl5YVhSNU1CNFhEVEUwTURZd056QXdNREl5TVZvWERURTJNRFV4T0RFNE16RXpNRm93WkRFak1DRUdBMVVFQXd3YVVIVnlZMmhoYzJWU1pXTmxhWEIwUTJWeWRHbG1hV05oZEdVeEd6QVpCZ05WQkFzTUVrRndjR3hsSUdsVWRXNWxjeUJUZEc5eVpURVRNQkVHQTFVRUNnd0tRWEJ3YkdVZ1NXNWpMakVMTUFrR0ExVUVCaE1DVlZNd2daOHdEUVlKS29aSWh2Y05BUUVCQlFBRGdZMEFNSUdKQW9HQkFNbVRFdUxnamltTHdSSnh5MW9FZjBlc1VORFZFSWU2d0Rzbm5hbDE0aE5CdDF2MTk1WDZuOTNZTzdnaTNvclBTdXg5RDU1NFNrTXArU2F5Zzg0bFRjMzYyVXRtWUxwV25iMzRucXlHeDlLQlZUeTVPR1Y0bGpFMU93QytvVG5STStRTFJDbWVOeE1iUFpoUzQ3VCtlWnRERWhWQjl1c2szK0pNMkNvZ2Z3bzdBZ01CQUFHamNqQndNQjBHQTFVZERnUVdCQlNKYUVlTnVxOURmNlpmTjY4RmUrSTJ1MjJzc0RBTUJnTlZIUk1CQWY4RUFqQUFNQjhHQTFVZEl3UVlNQmFBRkRZZDZPS2RndElCR0xVeWF3N1hRd3VSV0VNNk1BNEdBMVVkRHdFQi93UUVBd0lIZ0RBUUJnb3Foa2lHOTJOa0JnVUJCQUlGQURBTkJna3Foa2lHOXcwQkFRVUZBQU9DQVFFQWVhSlYyVTUxcnhmY3FBQWU1QzIvZkVXOEtVbDRpTzRsTXV0YTdONlh6UDFwWkl6MU5ra0N0SUl3ZXlOajVVUllISytIalJLU1U5UkxndU5sMG5rZnhxT2JpTWNrd1J1ZEtTcTY5Tkluclp5Q0Q2NlI0Szc3bmI5bE1UQUJTU1lsc0t0OG9OdGxoZ1IvMWtqU1NSUWNIa3RzRGNTaVFHS01ka1NscDRBeVhmN3ZuSFBCZTR5Q3dZVjJQcFNOMDRrYm9pSjNwQmx4c0d3Vi9abEwyNk0ydWVZSEtZQ3VYaGRxRnd4VmdtNTJoM29lSk9PdC92WTRFY1FxN2VxSG02bTAzWjliN1BSellNMktHWEhEbU9Nazd2RHBlTVZsTERQU0dZejErVTNzRHhKemViU3BiYUptVDdpbXpVS2ZnZ0VZN3h4ZjRjemZIMHlqNXdOelNHVE92UT09IjsKCSJwdXJjaGFzZS1pbmZvIiA9ICJld29KSW05eWFXZHBibUZzTFhCMWNtTm9ZWE5sTFdSaGRHVXRjSE4wSWlBOUlDSXlNREUxTFRBMkxUQTRJREV4T2pFMk9qVXlJRUZ0WlhKcFkyRXZURzl6WDBGdVoyVnNaWE1pT3dvSkluVnVhWEYxWlMxcFpHVnVkR2xtYVdWeUlpQTlJQ0kxTkRBM1l6VmlORGxqWkdSaU5XRTFOR1UxTWpBMk5UazBZamRpWmpWaVpqWTJOVEl6WkRNeUlqc0tDU0p2Y21sbmFXNWhiQzEwY21GdWMyRmpkR2x2YmkxcFpDSWdQU0FpTVRBd01EQXdNREUxT0RReE56UTVNU0k3Q2draVluWnljeUlnUFNBaU1DNDVMakF3TURBd0lqc0tDU0owY21GdWMyRmpkR2x2YmkxcFpDSWdQU0FpTVRBd01EQXdNREUxT0RReE56UTVNU0k3Q2draWNYVmhiblJwZEhraUlEMGdJakVpT3dvSkltOXlhV2RwYm1Gc0xYQjFjbU5vWVhObExXUmhkR1V0YlhNaUlEMGdJakUwTXpNM09EYzBNVEl6T0RraU93b0pJblZ1YVhGMVpTMTJaVzVrYjNJdGFXUmxiblJwWm1sbGNpSWdQU0FpUTBOR1EwVTJNVEF0TlRkRlF5MDBOVE15TFVJNFFUY3RRVUpDTVRCR01UTTRRek5FSWpzS0NTSndjbTlrZFdOMExXbGtJaUE5SUNKdlptWmxjakVpT3dvSkltbDBaVzB0YVdRaUlEMGdJakV3TURFeU16SXlOVFlpT3dvSkltSnBaQ0lnUFNBaVkyOXRMbU5zYjNWa1kyRmtaUzV6YUc5d2FHVnliMlZ6SWpzS0NTSndkWEpqYUdGelpTMWtZWFJsTFcxeklpQTlJQ0l4TkRNek56ZzNOREV5TXpnNUlqc0tDU0p3ZFhKamFHRnpaUzFrWVhSbElpQTlJQ0l5TURFMUxUQTJMVEE0SURFNE9qRTJPalV5SUVWMFl5OUhUVlFpT3dvSkluQjFjbU5vWVhObExXUmhkR1V0Y0hOMElpQTlJQ0l5TURFMUxUQTJMVEE0SURFeE9qRTJPalV5SUVGdFpYSnBZMkV2VEc5elgwRnVaMlZzWlhNaU93b0pJbTl5YVdkcGJtRnNMWEIxY21Ob1lYTmxMV1JoZEdVaUlEMGdJakl3TVRVdE1EWXRNRGdnTVRnNk1UWTZOVElnUlhSakwwZE5WQ0k3Q24wPSI7CgkiZW52aXJvbm1lbnQiID0gIlNhbmRib3giOwoJInBvZCIgPSAiMTAwIjsKCSJzaWduaW5nLXN0YXR1cyIgPSAiMCI7Cn0=";

			var command = new ServerCommand();

			command.Send(
				"command", "VerifyITunesReceipt",
				"receipt", json);
		}

		public void Crash()
		{
			object a = null;
			// Calling ToString on a null reference throws NullReferenceException, which leaves
			// this method unhandled.
			a.ToString();
		}
	}
}
