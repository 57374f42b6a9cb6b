/*
 * Runs the settings popup, which has four tabs: setup, game options, account connection and
 * notifications. Start localizes every label and wires the listeners. It builds one language
 * button per bootstrap language and clones the game-option, connection and notification
 * sub-controls into their panels. UpdateVisibility shows the panel of the toggled tab and
 * refreshes its contents. The volume sliders change sound live and remember the last value, and
 * OnDestroy saves those values through settingsManager. Left-button and exit clicks are also
 * counted to toggle the debug console.
 */
using System.Collections.Generic;
using Opencoding.Console;
using UnityEngine.UI;

namespace Bellanor
{
	public class SettingsControl : Control
    {
        /// <summary>
        /// Static, so it is shared by all instances. It is set in Start and cleared in OnDestroy.
        /// </summary>
        public static bool isCurrentlyActive = false;
        public TMPro.TextMeshProUGUI topTitle;
        public ButtonController exitButton;
        public Button leftButton;

        public ButtonToggleController setupTabButton;
        public ButtonToggleController gameOptionsTabButton;
        public ButtonToggleController connectionOptionsTabButton;
        public ButtonToggleController notificationsTabButton;

        public UnityEngine.RectTransform setupPanel;
        public UnityEngine.RectTransform gameOptionsPanel;
        public UnityEngine.RectTransform connectionPanel;
        public UnityEngine.RectTransform notificationsPanel;

        public SettingsControlConnection settingsControlConnectionPrefab;
        private SettingsControlConnection _settingsControlConnection;

        public SettingsNotificationsControl settingsNotificationsControlPrefab;
        private SettingsNotificationsControl _settingsNotificationsControl;

        public Slider soundBar;
        public Slider musicBar;
        public TMPro.TextMeshProUGUI soundText;
        public TMPro.TextMeshProUGUI musicText;
        public TMPro.TextMeshProUGUI volumeText;
        public TMPro.TextMeshProUGUI languageText;
        public UnityEngine.RectTransform languagesPanel;
        public LanguageButtonControl languageButtonPrefab;
        private List<LanguageButtonControl> _languageButtons = new List<LanguageButtonControl>();
        public ButtonsToggleController languageToggler;

        /// <summary>
        /// -1 means the slider was not moved while the popup was open. Only other values are saved
        /// when the popup is destroyed.
        /// </summary>
        public float tempSoundVolume = -1.0f;
        public float tempMusicVolume = -1.0f;
        public ButtonController screenshotButton;
        public ButtonController faqButton;
        public ButtonController contactUsButton;

        public SettingsGameOptionsControl gameOptionsControl;
        private SettingsGameOptionsControl _gameOptionsControl;

        public TMPro.TextMeshProUGUI buildVersionText;
        public TMPro.TextMeshProUGUI serverVersionText;

        /// <summary>
        /// Counts clicks on leftButton for the console sequence. Five clicks followed by exit arm
        /// it. Two more clicks then make the count exactly 7 and toggle the console.
        /// </summary>
        private int _advanceClickCount;
        private bool _advanceEnable;

        protected override void Start()
        {
			base.Start ();
            isCurrentlyActive = true;

            topTitle.text = Game.instance.text.GetText("settings_title");
            setupTabButton.text = Game.instance.text.GetText("settings_setup");
            gameOptionsTabButton.text = Game.instance.text.GetText("settings_game_options");
            connectionOptionsTabButton.text = Game.instance.text.GetText("account");
            notificationsTabButton.text = Game.instance.text.GetText("setting_notifications");

            exitButton.onClick.AddListener(OnExit);

            setupTabButton.onToggled += UpdateVisibility;
			gameOptionsTabButton.onToggled += UpdateVisibility;
            connectionOptionsTabButton.onToggled += UpdateVisibility;
            notificationsTabButton.onToggled += UpdateVisibility;

            bool b = false;

            b = true;
            // b is always true at this point, so the notifications tab is shown whether or not the
            // game runs inside the Facebook canvas.
            if (Bootstrap.insideFacebookCanvas || b)
            {
                notificationsTabButton.transform.parent.gameObject.SetActive(true);
            }
            
            soundText.text = Game.instance.text.GetText("settings_sound");
			musicText.text = Game.instance.text.GetText("settings_music");
			volumeText.text = Game.instance.text.GetText("settings_volume");
			languageText.text = Game.instance.text.GetText("language");

            screenshotButton.text = Game.instance.text.GetText("settings_screenshot");
            faqButton.text = Game.instance.text.GetText("settings_faq");
            contactUsButton.text = Game.instance.text.GetText("settings_ask");
            
			// The sliders get their starting values before their listeners are added. A slider's
			// value setter raises onValueChanged, and doing it in this order keeps the temp fields
			// at -1.
			soundBar.value = Game.instance.soundManager.soundVolume;
			musicBar.value = Game.instance.soundManager.musicVolume;

            screenshotButton.onClick.AddListener(OnScreenShot);
            faqButton.onClick.AddListener(OnFaq);
            contactUsButton.onClick.AddListener(OnContactUs);
            
			soundBar.onValueChanged.AddListener (UpdateSoundVolume);
			musicBar.onValueChanged.AddListener (UpdateMusicVolume);

            List<ButtonToggleController> list = new List<ButtonToggleController>();
            // Each button's updateLanguage is tied to UpdateToggledLanguage. When the restart
            // popup is cancelled, the toggle therefore goes back to the current language.
            foreach ( string l in Bootstrap.instance.languages)
            {
                LanguageButtonControl languageButton = Clone(languageButtonPrefab, false);
                languageButton.language = l;
                languageButton.languageFlag.sprite = Game.instance.assets.GetTexture("icon_lang_" + l);
                languageButton.SetParent(languagesPanel);
				
                list.Add(languageButton.languageButtonToggle);
                languageButton.updateLanguage += UpdateToggledLanguage;

                _languageButtons.Add(languageButton);
            }
            // The toggler receives the toggles in the order of Bootstrap.instance.languages.
            languageToggler.toggles = list.ToArray();

            // Marks the current language once all buttons exist.
            UpdateToggledLanguage();

            leftButton.onClick.AddListener(OnLeftClick);
            
			// These clones are made after the tab listeners are attached. UpdateVisibility checks
			// _gameOptionsControl for null before using it.
			_gameOptionsControl = Clone(gameOptionsControl, false);
			_gameOptionsControl.SetParent(gameOptionsPanel);

            _settingsControlConnection = Clone(settingsControlConnectionPrefab, false);
			_settingsControlConnection.SetParent(connectionPanel);

            _settingsNotificationsControl = Clone(settingsNotificationsControlPrefab, false);
            _settingsNotificationsControl.SetParent(notificationsPanel);

            buildVersionText.text = Bootstrap.instance.buildSettings.GetVersion();

            serverVersionText.text = Game.instance.ServerVersion; 
        }

        protected override void OnDestroy()
        {
            isCurrentlyActive = false;

            exitButton.onClick.RemoveListener(OnExit);
            leftButton.onClick.RemoveListener(OnLeftClick);
			soundBar.onValueChanged.RemoveListener (UpdateSoundVolume);
			musicBar.onValueChanged.RemoveListener (UpdateMusicVolume);
            faqButton.onClick.RemoveListener(OnFaq);
            contactUsButton.onClick.RemoveListener(OnContactUs);
            
            foreach (LanguageButtonControl l in _languageButtons)
            {
                l.updateLanguage -= UpdateToggledLanguage;
            }
            
            // The comparison is exact against the -1 marker. Slider values are saved only when one
            // of the handlers stored a value.
            if (tempSoundVolume != -1.0f)
            {
                Game.instance.settingsManager.UpdateSoundVolume(tempSoundVolume);
            }
            if (tempMusicVolume != -1.0f)
            {
                Game.instance.settingsManager.UpdateMusicVolume(tempMusicVolume);
            }
		}

		void UpdateSoundVolume ( float volume )
		{
			// The sound manager applies the change at once. Saving is left to OnDestroy.
			tempSoundVolume = volume;
			Game.instance.soundManager.UpdateSoundVolume(volume);
		}

		void UpdateMusicVolume ( float volume )
		{
			tempMusicVolume = volume;
			Game.instance.soundManager.UpdateMusicVolume(volume);
		}

		void OnLeftClick ()
		{
            _advanceClickCount += 1;
            // Toggles the console only on the click that brings the count to exactly 7, and only
            // after OnExit has armed it.
            if (_advanceClickCount == 7 && _advanceEnable)
            {
                DebugConsole.instance.Active = !DebugConsole.instance.Active;
            }
		}

		void OnExit ()
		{
            // With exactly five left clicks counted, exit arms the console instead of closing. The
            // popup then stays open.
            if (_advanceClickCount == 5)
            {
                _advanceEnable = true;
            }
            else
            {
                WindowManager.instance.RemovePopupWindow();
            }
		}

		void OnScreenShot ()
		{
			// Closes the popup through OnExit before hiding the HUD. If the click count is 5 at
			// that moment, the popup stays open but the HUD is still hidden.
			OnExit();

			Game.instance.playerHud.ShowUI(false);
		}

        void OnFaq()
        {
			Help.instance.onShowFAQsClick(Game.instance.currentLanguage);
        }

		/// <summary>
		/// Runs on onToggled of any tab. Each panel is active exactly when its tab is toggled. The
		/// game-options and account panels also reload their contents when they are shown.
		/// </summary>
		void UpdateVisibility ()
		{
			setupPanel.gameObject.SetActive(setupTabButton.isToggled);
			gameOptionsPanel.gameObject.SetActive(gameOptionsTabButton.isToggled);
			notificationsPanel.gameObject.SetActive(notificationsTabButton.isToggled);
            if (gameOptionsTabButton.isToggled)
            {
                if (_gameOptionsControl != null)
                {
                    _gameOptionsControl.UpdateToggledGameOptions();
                }
            }
            connectionPanel.gameObject.SetActive(connectionOptionsTabButton.isToggled);
            if (connectionOptionsTabButton.isToggled)
            {
                // Rebuilds the account rows every time the account tab is shown.
                _settingsControlConnection.UpdateToggledConnection();
            }
		}


		void OnContactUs ()
        {
			Help.instance.onShowConversationClick();
		}


		public void PlaySoundOnSliderClick ()
		{
			Game.instance.soundManager.PlaySound(eSoundId.eSFX_GenericClick, null);
		}


		void UpdateToggledLanguage()
		{
			// Clears the previous selection, then toggles the button whose language equals the
			// current one. If no button matches, no button is left toggled.
			if(languageToggler.selected != null)
			{
				languageToggler.selected.isToggled = false;
			}
			foreach(LanguageButtonControl l in _languageButtons)
			{
				if ( Game.instance.currentLanguage == l.language)
				{
					l.languageButtonToggle.isToggled = true;
				}
			}
		}
	}
}
