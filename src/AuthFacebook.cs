/*
 * Signs a player in through the Facebook SDK and supplies the token, player id and any pending
 * invitation sender to server commands. Sign-in runs as a chain of callbacks: a login dialog if
 * needed, then a "me" query that fills the user name, id, email and language, then a query of
 * pending app requests. Only after that last query does SignInAsyncDone report success. The ids of
 * those app requests are kept until OnLogin, which deletes them remotely once the server login
 * succeeds and clears them either way. Friend invitations go through an app request dialog whose
 * chosen recipients are forwarded to the server.
 */
namespace Bellanor
{
	using System.Collections.Generic;
	using Facebook;
	using MiniJSON;


	public class AuthFacebook : Auth
	{
		/// <summary>
		/// Data string of the last pending app request, in list order, that carried a non-empty
		/// payload. It is sent to the server as invitationRequestBy and cleared by SignOut and
		/// OnLogin.
		/// </summary>
		string						_invitationRequestBy;
		/// <summary>
		/// Ids of the pending app requests gathered at sign-in. OnLogin deletes them remotely after
		/// a successful server login.
		/// </summary>
		List<string>				_invitationRequests					= new List<string> ();
		/// <summary>
		/// Caller's callback for the login in flight. Only one FB.Login may be pending, which the
		/// assert in CallFacebookLogin checks by requiring this to be null.
		/// </summary>
		FacebookDelegate			_facebookCallback					= null;

		public AuthFacebook() : base("facebook", Flags.Linkable | Flags.Secure | Flags.Friends)
		{
			// Inside the Facebook canvas the player cannot sign out, so that flag is added on top
			// of the base flags.
			if (Bootstrap.insideFacebookCanvas)
			{
				flags |= Flags.CannotSignout;
			}
		}

		protected override void AsyncInit()
		{
			// Init completes asynchronously, and OnFacebookInitComplete reports to AsyncInitDone
			// whether the SDK came up.
			FB.Init (OnFacebookInitComplete);
		}

		void OnFacebookInitComplete()
		{
			AsyncInitDone (FB.IsInitialized);
		}

		public override void Shutdown()
		{
		}

		protected override void SignInAsync(bool silent)
		{
			status = "signin in progress";

			// An existing session skips the login dialog and goes straight to the profile query. A
			// silent sign-in never opens the dialog and fails instead.
			if (initialized)
			{
				if (FB.IsLoggedIn)
				{
					FB.API("me", HttpMethod.GET, UpdateFacebookInfoCallback);
				}
				else if (!silent)
				{
					CallFacebookLogin(FacebookLoginCallback);
				}
				else
				{
					SignInAsyncDone(false, "cannot silent login");
				}
			}
			else
			{
				SignInAsyncDone(false, "facebook disable");
			}
		}

		void FacebookLoginCallback(FBResult result)
		{
			// The result object is not read; success is judged only by FB.IsLoggedIn after the
			// dialog closes.
			if (FB.IsLoggedIn)
			{
				FB.API("me", HttpMethod.GET, UpdateFacebookInfoCallback);
			}
			else
			{
				SignInAsyncDone(false, "facebook login failed");
			}
		}

		void UpdateFacebookInfoCallback(FBResult result)
		{
			if (result.Error == null)
			{
				var json = Json.Deserialize(result.Text) as Dictionary<string, object>;

				// Name and id are both required. Without them the session is logged out, so the
				// next SignInAsync finds FB.IsLoggedIn false and goes through the dialog again.
				if (json != null && json.ContainsKey("name") && json.ContainsKey("id"))
				{
					authUser = json["name"] as string;
					authId = json["id"] as string;

					if (json.ContainsKey("email"))
					{
						authEmail = json["email"] as string;
					}

					if (json.ContainsKey("locale"))
					{
						var lang = json["locale"] as string;

						// Only French and English locales set authLang, keeping the two-letter
						// prefix (fr_FR gives fr); any other locale leaves authLang as it was.
						if (lang.StartsWith("fr_") || lang.StartsWith("en_"))
						{
							authLang = lang.Substring(0, 2);
						}
					}

					// Sign-in is not reported done here; UpdateFacebookAppRequest finishes it
					// after collecting the pending requests.
					FB.API("me/apprequests?", HttpMethod.GET, UpdateFacebookAppRequest);
				}
				else
				{
					FB.Logout();
					SignInAsyncDone(false, "invalid facebook data or name not found");
				}
			}
			else
			{
				FB.Logout();
				SignInAsyncDone(false, "invalid facebook data: " + result);
			}
		}

		/// <summary>
		/// Reports success whatever the request query returns; a failed or empty response just
		/// leaves no invitations recorded.
		/// </summary>
		void UpdateFacebookAppRequest(FBResult result)
		{
			if (result.Error == null && !string.IsNullOrEmpty(result.Text))
			{
				var json = Json.Deserialize(result.Text) as Dictionary<string, object>;

				var datas = json.ContainsKey("data") ? json["data"] as List<object> : null;

				if (datas != null)
				{
					foreach (var request in datas)
					{
						var entry = request as Dictionary<string, object>;
						_invitationRequests.Add(entry["id"] as string);

						var data = entry["data"] as string;

						// A null or "{}" payload does not overwrite the sender, so the last
						// request with real data wins.
						if (data != null && data != "{}")
						{
							_invitationRequestBy = entry["data"] as string;
						}
					}
				}
			}

			SignInAsyncDone(true, string.Format("signed success"));
		}

		public override void SignOut()
		{
			// Nothing happens when cannotsignout is set. Otherwise local state is dropped even
			// when the SDK was never initialized.
			if (cannotsignout)
			{
				return;
			}

			if (FB.IsInitialized && FB.IsLoggedIn)
			{
				FB.Logout();
			}

			signedIn = false;
			_invitationRequests.Clear();
			_invitationRequestBy = null;
		}

		public override void GetCommandParams(Dictionary<string, object> serverParams)
		{
			// Uses Add, so the dictionary must not already hold token, playerId,
			// invitationRequestBy or deviceId.
			serverParams.Add("token", FB.AccessToken);
			serverParams.Add("playerId", authId);

			if (_invitationRequestBy != null)
			{
				serverParams.Add("invitationRequestBy", _invitationRequestBy);
			}

			serverParams.Add("deviceId", AuthDeviceId.GetDeviceId());
		}

		public override void OnLogin(bool result)
		{
			// After a successful server login, each recorded request is deleted remotely so the
			// next sign-in does not collect it again. The list and sender are cleared whatever the
			// result.
			if (result)
			{
				foreach (var requestId in _invitationRequests)
				{
					FB.API("/" + requestId, HttpMethod.DELETE, DeleteRequestCallback);
				}
			}

			_invitationRequests.Clear();
			_invitationRequestBy = null;
		}

		private void DeleteRequestCallback(FBResult result)
		{
			Debug.Assert(result.Error == null, "Error to delete a facebook app request: {0}", result.Error);
		}

		public override bool IsLinked(User user)
		{
			// Linked only while signed in and only when the user's stored Facebook id matches the
			// signed-in id.
			return signedIn ? user.FacebookId == authId : false;
		}

		void CallFacebookLogin(FacebookDelegate callback)
		{
			Debug.Assert(_facebookCallback == null);
			_facebookCallback = callback;

			// Input stays blocked for the whole login dialog and is released in
			// CallFacebookLoginCallback, which hands the result to the stored callback.
			if (WindowManager.instance != null)
			{
				WindowManager.instance.systemInputBlocker.BlockAll(InputBlocker.INPUT_BLOCKER_DEFAULT_ALPHA);
			}

			FB.Login ("public_profile,email,user_friends", CallFacebookLoginCallback);
		}

		void CallFacebookLoginCallback(FBResult result)
		{
			Debug.Assert (_facebookCallback != null);

			if (WindowManager.instance != null)
			{
				WindowManager.instance.systemInputBlocker.UnLock();
			}

			// The field is cleared before the invoke so the callback may start another login
			// without tripping the assert.
			var cb = _facebookCallback;
			_facebookCallback = null;
			cb.Invoke(result);
		}

		public override void InviteFriend ()
		{
			// Input stays blocked until InviteFriendCallback. The sender's user id rides along as
			// the request data, which UpdateFacebookAppRequest later reads into
			// _invitationRequestBy on the recipient's side.
			WindowManager.instance.systemInputBlocker.BlockAll (InputBlocker.INPUT_BLOCKER_DEFAULT_ALPHA);

			List<object> filters = new List<object> ();
			filters.Add ("app_users");
			filters.Add ("app_non_users");

			FB.AppRequest (
				message: Game.instance.text.GetText ("social_invitation"),
				actionType: null,
				objectId: null,
				filters: null,
				excludeIds: null,
				maxRecipients: null,
				data: Game.instance.user.Id,
				title: Game.instance.text.GetText("social_select_friend"),
				callback: InviteFriendCallback
			);
		}

		void InviteFriendCallback(FBResult result) 
		{
			WindowManager.instance.systemInputBlocker.UnLock();

			// Each id in the dialog's "to" list is sent to the server as an InviteCityMember
			// command. One confirmation message is shown when at least one recipient was chosen.
			if (string.IsNullOrEmpty (result.Error) && result.Text != null)
			{
				var rd = Json.Deserialize (result.Text) as Dictionary<string, object>;

				if (rd.ContainsKey ("to"))
				{		
					var rl = rd ["to"] as List<object>;

					if (rl.Count > 0)
					{
						foreach (var i in rl)
						{
							Game.instance.ServerSend ("command", "InviteCityMember", "facebookId", i as string);
						}

						Game.instance.infoPanel.PushMessage (Game.instance.text.GetText ("friend_request_sent"), InfoPanel.MessageType.Info);
					}
				}
			}
		}

		public override string GetDisplayName()
		{
			return "Facebook";
		}

		public override string GetDisplaySpriteName()
		{
			return "icon_facebook";
		}

		public override string ToString ()
		{
			return string.Format ("{0} {1}", authUser, authId);
		}
	}
}
