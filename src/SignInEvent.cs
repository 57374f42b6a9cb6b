/*
 * Applies a sign-in result in two phases: BeginAsyncLoading starts a worker thread that copies the
 * user dictionary into Game.instance.user, and Update, called repeatedly, finishes the login once
 * that copy is flagged. The finish step sets the secret key, logs the sign-in, stores modifiers,
 * and builds a fresh City and Chat. Chat connects only when both player and city names are set.
 * Execute clears the server processing flag and records the server version before returning the
 * base result.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Threading;


namespace Bellanor
{	
	[Bellanor.NetworkEventMetaData()]
	public class SignInEvent : NetworkEvent
	{		
		[Bellanor.NetworkEventAttributeAlias("user")]
		public System.Collections.Generic.Dictionary<string, object> user;
		[Bellanor.NetworkEventAttributeAlias("modifier")]
		public System.Collections.Generic.Dictionary<string, object> modifier;
		[Bellanor.NetworkEventAttributeAlias("city")]
		public System.Collections.Generic.Dictionary<string, object> city;
		[Bellanor.NetworkEventAttributeAlias("secretKey")]
		public string secretKey;
		[Bellanor.NetworkEventAttributeAlias("serverVersion")]
		public string serverVersion;

		private Thread _thread;
		private bool _updateUserDone;
		private bool _done;
		private bool _cancel;
		
		public bool done { get { return _done; } }

		private void UpdateFrom()
		{
			Game.instance.user.UpdateFrom(user);

			_updateUserDone = true;
		}

		public void Update()
		{
			// Enter login screen again while error dialog is shown.
			if (LoadingManager.instance.state == LoadingManager.ManagerState.UnInitialized)
			{
				// Once set, _cancel blocks every later Update from finishing the login, even after
				// the loading manager leaves the uninitialized state.
				_cancel = true;
				return;
			}

			if (_updateUserDone && !_cancel)
			{
				_thread = null;

				// Now that data is loaded, we can finish the login process.
				Game.instance.user.SecretKey = secretKey;
				Analytics.LogSignIn(Game.instance.user.Id, Game.instance.user.SecretKey);
				AppsFlyerWrapper.TrackSignIn(Game.instance.user.Id);
				Game.instance.user.Modifier.value = modifier;
				
				Game.instance.user.City = new City();
				Game.instance.user.City.UpdateFrom(city);
				// The notifications entry is optional; without it the new City keeps its default
				// initNotifications.
				if (city.ContainsKey("notifications"))
				{
					Game.instance.user.City.initNotifications = city["notifications"] as List<object>;
				}
				Game.instance.chat = new Chat();

				if (!string.IsNullOrEmpty((string)Game.instance.user.PlayerName) && !string.IsNullOrEmpty((string)Game.instance.user.City.name))
				{
					Game.instance.chat.Connect();
				}

				_done = true;
			}
		}

		public void BeginAsyncLoading()
		{
			// Only one loading thread may run per event, so this must not be called twice before
			// Update clears the thread.
			Debug.Assert(_thread == null);
			_thread = new Thread(UpdateFrom);
			_thread.Start();
		}

		public override NetworkEventExecuteResult Execute()
		{
			Game.instance.ServerProcessMessage = false;
			Game.instance.ServerVersion = this.serverVersion;
			return base.Execute();
		}
	}
}
