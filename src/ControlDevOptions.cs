/*
 * Builds a developer login screen where the user picks server and data-server addresses, a dev
 * user and password, a promo code and a language, then chooses how to sign in. Initialize fills
 * the fields from gameCookie, or from built-in values outside dev builds. It also turns each
 * templateSettings entry into a toggle that copies its addresses into the fields, and wires the
 * four buttons. Each button handler first runs UpdateStartUpInfo to push the field values into
 * Game.instance and the cookie. It then picks a preferred auth and closes the control, either
 * directly or through a callback. Shutdown unhooks the buttons and fires onClose.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
	public class ControlDevOptions : Control
	{
		/// <summary>
		/// Text put into the password field by Initialize; OnDevButton stores a new password hash
		/// only when the field no longer holds exactly this text.
		/// </summary>
		public const string defaultPasswordString = "_!_!_!_!_!_!_";

		public InputField textServer;
		public InputField textDataServer;
		public RectTransform loginPanel;
		public InputField textUser;
		public InputField textPassword;
		public InputField textPromo;
		public InputField textLanguage;
		public Button buttonDev;
		public Button buttonAuto;
		public Button buttonFacebook;
		public Button buttonDeviceId;
		public Toggle clearBundlesCache;
		public RectTransform devPanel;
		public RectTransform panelTemplateContent;
		public Toggle toggleTemplateDefault;
		/// <summary>
		/// Server presets shown as toggles; Initialize overwrites entry 0 with the built-in
		/// addresses and gives it toggleTemplateDefault, while later entries get cloned toggles.
		/// </summary>
		public ControlDevOptions.TemplateSetting[] templateSettings;

		/// <summary>
		/// Invoked from Shutdown with this control as the argument.
		/// </summary>
		public System.Action<ControlDevOptions> onClose;

		protected override void Initialize ()
		{	
			// Only dev builds read the last used addresses back from the cookie; other builds
			// always start from the built-in addresses.
			if (Bootstrap.instance.buildSettings.IsDevVersion())
			{
				textServer.text = Game.instance.gameCookie.GetString ("ccserver", "wss://game-server.example");
				textDataServer.text = Game.instance.gameCookie.GetString ("ccdataserver", Game.DATA_DEFAULT_SERVER);
			}
			else
			{
				textServer.text = "wss://game-server.example";
				textDataServer.text = Game.DATA_DEFAULT_SERVER;
			}

			// The user name comes from the cookie, but the password field never shows a stored
			// value, only defaultPasswordString.
			textUser.text = Game.instance.gameCookie.GetString ("loginTypeDevUser", string.Empty);
			textPassword.text = ControlDevOptions.defaultPasswordString;

			textLanguage.text = Game.instance.gameCookie.GetString ("devOnlyDefaultLanguage", "en");

			// With forceEmbedFat the data server field is hidden, though its text is still set
			// here and still copied out by UpdateStartUpInfo.
			if (Bootstrap.instance.buildSettings.forceEmbedFat)
			{
				textDataServer.gameObject.SetActive(false);
			}

			textPromo.text = Game.instance.gameCookie.GetString ("promocode", string.Empty);

			if (templateSettings.Length > 0)
			{
				for (int i = 0; i < templateSettings.Length; ++i)
				{
					Toggle toggle;

					// The first preset is forced to the built-in server and data addresses, so the
					// default toggle restores them whatever the inspector held.
					if (i == 0)
					{
						// Copy the default
						ControlDevOptions.TemplateSetting templateSetting = new ControlDevOptions.TemplateSetting();
						templateSetting = templateSettings[i];
						templateSetting.ip = "wss://game-server.example";
						templateSetting.data = Game.DATA_DEFAULT_SERVER;
						// TemplateSetting is a struct, so the edited copy must be written back
						// into the array for the change to stick.
						templateSettings[i] = templateSetting;
						toggle = this.toggleTemplateDefault;
					}
					else
					{
						// Every other preset gets a copy of the default toggle, named after the
						// preset and placed under panelTemplateContent.
						var go = Instantiate(this.toggleTemplateDefault.gameObject) as GameObject;
						go.name = this.templateSettings[i].name;
						Control.SetParent(go.GetComponent<RectTransform>(), this.panelTemplateContent);
						toggle = go.GetComponent<Toggle>();
					}

					// The element is written in place so that OnTemplateChanged can later match
					// this toggle by reference.
					this.templateSettings[i].toggle = toggle;
					toggle.GetComponentInChildren<Text>().text = this.templateSettings[i].name;

					// The closure captures the toggle declared inside the loop body, so each
					// listener reports its own toggle.
					toggle.onValueChanged.AddListener(delegate(bool value)
					{
						this.OnTemplateChanged(toggle);
					});
				}
			}

			buttonDev.onClick.AddListener (OnDevButton);
			buttonAuto.onClick.AddListener(OnAutoButton);
			buttonFacebook.onClick.AddListener(OnFacebook);
			buttonDeviceId.onClick.AddListener(OnDeviceId);

			// The Facebook button is hidden when no facebook auth exists; inside the Facebook
			// canvas, dev, auto, device-id and the credential fields are hidden instead.
			if (AuthManager.instance.GetAuth("facebook") != null)
			{
				if (Bootstrap.insideFacebookCanvas)
				{
					buttonDev.gameObject.SetActive(false);
					buttonAuto.gameObject.SetActive(false);
					buttonDeviceId.gameObject.SetActive(false);
					textUser.gameObject.SetActive(false);
					textPassword.gameObject.SetActive(false);
				}
			}
			else
			{
				buttonFacebook.gameObject.SetActive(false);
			}
		}

		protected override void Shutdown ()
		{
			buttonDev.onClick.RemoveListener (OnDevButton);
			buttonAuto.onClick.RemoveListener(OnAutoButton);
			buttonFacebook.onClick.RemoveListener(OnFacebook);
			buttonDeviceId.onClick.RemoveListener(OnDeviceId);

			Utils.Fire<ControlDevOptions>(this.onClose, this);
		}

		/// <summary>
		/// Acts only when a toggle turns on: it copies that preset's addresses into the fields and
		/// switches every other preset toggle off, giving radio-button behaviour; those
		/// switched-off toggles call back here with isOn false and return at once.
		/// </summary>
		private void OnTemplateChanged(Toggle toggle)
		{
			if (toggle.isOn)
			{
				for (int i = 0; i < templateSettings.Length; i++)
				{
					if (this.templateSettings[i].toggle == toggle)
					{
						this.textServer.text = this.templateSettings[i].ip;
						this.textDataServer.text = this.templateSettings[i].data;
					}
					else
					{
						this.templateSettings[i].toggle.isOn = false;
					}
				}
			}
		}

		private void OnExit ()
		{
			Control.Destroy(this);
		}

		/// <summary>
		/// The device, Facebook and dev handlers share one order: save settings, log out, set the
		/// preferred auth, then destroy the control.
		/// </summary>
		private void OnDeviceId ()
		{
			UpdateStartUpInfo();
			AuthManager.instance.Logout(false);
			AuthManager.instance.SetPreferedAuth("device");
			OnExit ();
		}

		private void OnFacebook ()
		{
			UpdateStartUpInfo();
			AuthManager.instance.Logout(false);
			AuthManager.instance.SetPreferedAuth("facebook");
			OnExit ();
		}
		
		private void OnAutoButton ()
		{
			UpdateStartUpInfo();
			// No logout happens here; closing is left to AutoSetPreferedAuth, which receives
			// OnExit as its callback.
			AuthManager.instance.AutoSetPreferedAuth(OnExit);
		}

		private void OnDevButton ()
		{	
			UpdateStartUpInfo();
			AuthManager.instance.Logout(false);
			AuthManager.instance.SetPreferedAuth ("dev");

			Game.instance.gameCookie.SetString ("loginTypeDevUser", this.textUser.text);

			if (this.textPassword.text != ControlDevOptions.defaultPasswordString)
			{
				// Only an edited password is hashed with Md5.Hash and stored; for example typing
				// abc stores the hash of abc, while leaving the initial text keeps whatever hash
				// the cookie already held.
				Game.instance.gameCookie.SetString ("loginTypeDevPassword", Md5.Hash(this.textPassword.text));
			}

			// Persists the cookie before the control is destroyed.
			Game.instance.gameCookie.Flush();
			OnExit ();
		}

		private void UpdateStartUpInfo()
		{
			// Settings are copied only while devPanel is active in the hierarchy; otherwise the
			// login choice proceeds and Game.instance is left unchanged.
			if (this.devPanel.gameObject.activeInHierarchy)
			{
				Game.instance.clearBundlesCache = this.clearBundlesCache.isOn;
				// Cheats are allowed in every dev build, and in other builds only when the promo
				// field equals one fixed code.
				Game.instance.allowCheats = (textPromo.text == "number1") || Bootstrap.instance.buildSettings.IsDevVersion();
				
				Game.instance.serverAddress = this.textServer.text;

				Game.instance.dataServerAddress = this.textDataServer.text;

				Game.instance.gameCookie.SetString ("devOnlyDefaultLanguage", this.textLanguage.text);
				Game.instance.defaultLanguage = this.textLanguage.text;

				// Addresses are remembered only in dev builds, matching Initialize, which reads
				// them back only there.
				if (Bootstrap.instance.buildSettings.IsDevVersion())
				{
					Game.instance.gameCookie.SetString ("ccserver", Game.instance.serverAddress);
					Game.instance.gameCookie.SetString ("ccdataserver", Game.instance.dataServerAddress);
				}

				Game.instance.gameCookie.SetString ("promocode", this.textPromo.text);
				Game.instance.gameCookie.Flush();
			}
		}

		/// <summary>
		/// One server preset: display name, game server address and data server address, plus the
		/// toggle Initialize assigns to it.
		/// </summary>
		[System.Serializable]
		public struct TemplateSetting
		{
			public string name;
			public string ip;
			public string data;

			[HideInInspector]
			public Toggle toggle;
		}
	}
}
