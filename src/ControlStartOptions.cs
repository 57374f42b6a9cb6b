/*
 * Runs the start screen that chooses how to sign in: Play, Facebook or Google Play. It closes
 * itself once a preferred auth is set, or once a hidden click sequence sets showDevOption.
 * Shutdown fires onClose, whose listeners can read showDevOption.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
	public class ControlStartOptions : Control
	{
		public ButtonController buttonStart;
		public ButtonController buttonFacebook;
		public ButtonController buttonGameCenter;
		public ButtonController buttonGooglePlay;
		public Button buttonAdvance;

		public System.Action<ControlStartOptions> onClose;

		private int _advanceClickCount;
		private bool _advanceEnable;

		public bool showDevOption
		{
			get; private set;
		}

		protected override void Initialize()
		{
			this.showDevOption = false;
			buttonStart.text = Game.instance.text.GetText ("play", true);
			buttonFacebook.text = Game.instance.text.GetText ("signin", true);

			Auth authFacebook = AuthManager.instance.GetAuth("facebook");

			// With no Facebook auth, an already signed-in one, or inside the Facebook canvas, the
			// Facebook button is hidden and Play itself selects Facebook.
			if(authFacebook == null || authFacebook.signedIn || Bootstrap.insideFacebookCanvas)
			{
				buttonFacebook.gameObject.SetActive(false);
				this.buttonStart.onClick.AddListener(OnFacebookButton);
			}
			else
			{
				this.buttonStart.onClick.AddListener(OnStartButton);
				this.buttonFacebook.onClick.AddListener(OnFacebookButton);
			}

			this.buttonAdvance.onClick.AddListener (OnAdvanceButton);

			this.buttonGameCenter.onClick.AddListener (OnPlatformButton);
			this.buttonGooglePlay.onClick.AddListener (OnPlatformButton);

			UpdatePlatformButton();
		}

		protected override void Shutdown()
		{
			// onClose fires before the listeners are removed, after showDevOption has reached its
			// final value.
			Utils.Fire<ControlStartOptions>(this.onClose, this);

			this.buttonStart.onClick.RemoveListener (OnStartButton);
			this.buttonStart.onClick.RemoveListener (OnFacebookButton);
			this.buttonAdvance.onClick.RemoveListener (OnAdvanceButton);
			
			this.buttonGameCenter.onClick.RemoveListener (OnPlatformButton);
			this.buttonGooglePlay.onClick.RemoveListener (OnPlatformButton);
		}

		private void OnExit ()
		{
			Control.Destroy(this);
		}
		private void UpdatePlatformButton()
		{
			var authGooglePlay = AuthManager.instance.GetAuth("googleplay") as AuthAndroid;
			if ( authGooglePlay != null)
			{
				this.buttonGooglePlay.gameObject.SetActive(true);
			}
			else
			{
				this.buttonGooglePlay.gameObject.SetActive(false);
			}
		}
		
		private void OnPlatformButton ()
		{
			var authGooglePlay = AuthManager.instance.GetAuth("googleplay") as AuthAndroid;
			
			// When not signed in, SignIn runs first and its callback checks again; a failed
			// sign-in only refreshes whether the Google Play button is shown.
			if ( authGooglePlay.signedIn)
			{
				AuthManager.instance.SetPreferedAuth(authGooglePlay);
				OnExit();
			}
			else
			{
				authGooglePlay.SignIn(false, () =>
				{
					if(authGooglePlay.signedIn)
					{
						AuthManager.instance.SetPreferedAuth(authGooglePlay);
						OnExit();
					}
					else
					{
						UpdatePlatformButton();
					}
				});
			}
		}

		private void OnFacebookButton()
		{	
			// After exactly five advance clicks, this press arms the dev option instead of signing
			// in; for example advance five times, Play, then advance twice reaches 7 with
			// _advanceEnable set.
			if (this._advanceClickCount == 5)
			{
				this._advanceEnable = true;
				return;
			}

			AuthManager.instance.SetPreferedAuth("facebook");

			OnExit ();
		}
		
		private void OnStartButton ()
		{
			if (this._advanceClickCount == 5)
			{
				this._advanceEnable = true;
				return;
			}
			
			AuthManager.instance.AutoSetPreferedAuth(OnExit);
		}
		
		private void OnAdvanceButton ()
		{
			this._advanceClickCount++;

			// The count keeps rising past 7, so the dev option opens only on the click that
			// reaches exactly 7, and only if it was armed before that.
			if (this._advanceClickCount == 7 && this._advanceEnable)
			{
				this.showDevOption = true;
				this.OnExit();
			}
		}
	}
}
