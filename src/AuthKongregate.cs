/*
 * Signs in from data handed over by the host web page. SignInAsync subscribes to the bootstrap's
 * info event and asks the page to run initKongUnityApi. The reply, a pipe-separated string of id,
 * user name and game auth token, then completes sign-in. Sign-out does nothing, and the id and
 * token are what server commands receive.
 */
namespace Bellanor
{
	using System.Collections.Generic;

	public class AuthKongregate : Auth
	{
		public string gameAuthToken
		{
			get;
			private set;
		}

		public AuthKongregate() : base("kongregate", Flags.CannotSignout | Flags.Secure)
		{
		}

		protected override void AsyncInit()
		{
			AsyncInitDone(true);
		}

		public override void Shutdown()
		{
		}

		protected override void SignInAsync(bool silent)
		{
			Bootstrap.instance.kongregateInfoReceived += onKongUnityApi;
			UnityEngine.Application.ExternalEval("initKongUnityApi();");
		}

		void onKongUnityApi(string info)
		{
			// Unsubscribes first so the handler runs once per sign-in attempt. Example:
			// "1|name|tok" sets id 1, user name and token tok; fields past the third are ignored,
			// and fewer than three fail.
			Bootstrap.instance.kongregateInfoReceived -= onKongUnityApi;

			if (!string.IsNullOrEmpty(info))
			{
				var parts = info.Split('|');
					
				if (parts.Length >= 3)
				{
					authId = parts[0];
					authUser = parts[1];
					gameAuthToken = parts[2];
					SignInAsyncDone(true, "signed as " + authUser);
				}
				else
				{
					SignInAsyncDone(false, "invalid params");
				}
			}
			else
			{
				SignInAsyncDone(false, "invalid params");
			}
		}

		public override void SignOut()
		{
		}

		public override void GetCommandParams(Dictionary<string, object> serverParams)
		{
			serverParams.Add("userId", authId);
			serverParams.Add("gameAuthToken", gameAuthToken);
		}

		public override bool IsLinked(User user)
		{
			// Linked whenever signed in; no field of the user is compared.
			return signedIn;
		}

		public override string GetDisplayName()
		{
			return "Kongregate";
		}

		public override string GetDisplaySpriteName()
		{
			return "icon_kongregate";
		}

		public override string ToString ()
		{
			return string.Format ("{0}", authId);
		}
	}
}
