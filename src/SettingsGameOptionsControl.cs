/*
 * Holds the six game-option toggles. Each has a checkmark image and a localized description. Each
 * click handler writes the opposite of the toggle's current isToggled to settingsManager, or flips
 * fullscreen, and shows the checkmark to match. UpdateToggledGameOptions reloads every toggle and
 * checkmark from settingsManager and Screen.fullScreen. It is called by the settings popup when
 * this tab is shown. Update calls it whenever the real fullscreen state and the toggle disagree.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
	public class SettingsGameOptionsControl : Control
	{
        public ButtonToggleController craftVisionToggle;
        public ButtonToggleController fullscreenToggle;
        public ButtonToggleController multicraftToggle;
        public ButtonToggleController cityChatNotificationToggle;
        public ButtonToggleController worldChatNotificationToggle;
        public ButtonToggleController refillEnergyPromptToggle;

        public Image craftVisionCheckmark;
        public Image fullscreenCheckmark;
        public Image multicraftCheckmark;
        public Image cityChatNotificationCheckmark;
        public Image worldChatNotificationCheckmark;
        public Image refillEnergyPromptCheckmark;

        public TMPro.TextMeshProUGUI craftVisionText;
        public TMPro.TextMeshProUGUI fullscreenText;
        public TMPro.TextMeshProUGUI multicraftText;
        public TMPro.TextMeshProUGUI cityChatNotificationText;
        public TMPro.TextMeshProUGUI worldChatNotificationText;
        public TMPro.TextMeshProUGUI refillEnergyPromptText;

        public RectTransform fullscreenPanel;
        
        protected override void Start()
        {
			base.Start();

            craftVisionToggle.onClick.AddListener(OnCraftVision);
            fullscreenToggle.onClick.AddListener(OnFullscreen);
            multicraftToggle.onClick.AddListener(OnMulticraft);
            cityChatNotificationToggle.onClick.AddListener(OnCityChatNotification);
            worldChatNotificationToggle.onClick.AddListener(OnWorldChatNotification);
            refillEnergyPromptToggle.onClick.AddListener(OnRefillEnergyPrompt);

            craftVisionText.text = Game.instance.text.GetText("settings_craft_vision_description");
            fullscreenText.text = Game.instance.text.GetText("settings_fullscreen_description");
            multicraftText.text = Game.instance.text.GetText("settings_multicraft_description");
            cityChatNotificationText.text = Game.instance.text.GetText("settings_city_chat_notification_description");
            worldChatNotificationText.text = Game.instance.text.GetText("settings_world_chat_notification_description");
            refillEnergyPromptText.text = Game.instance.text.GetText("settings_refill_energy_prompt_description");

            // The fullscreen row starts hidden. Its toggle still follows the real screen state.
            fullscreenPanel.gameObject.SetActive(false);
            fullscreenToggle.isToggled = Screen.fullScreen;
            fullscreenCheckmark.gameObject.SetActive(Screen.fullScreen);
        }

        protected override void OnDestroy()
        {
			base.OnDestroy();
			
            craftVisionToggle.onClick.RemoveListener(OnCraftVision);
			fullscreenToggle.onClick.RemoveListener(OnFullscreen);
            multicraftToggle.onClick.RemoveListener(OnMulticraft);
            cityChatNotificationToggle.onClick.RemoveListener(OnCityChatNotification);
            worldChatNotificationToggle.onClick.RemoveListener(OnWorldChatNotification);
            refillEnergyPromptToggle.onClick.RemoveListener(OnRefillEnergyPrompt);
        }

        public void OnCraftVision()
        {
            // The stored flag is craftVisionDisabled, so a toggled-on craft-vision box means the
            // feature is off. UpdateToggledGameOptions reads the same flag.
            Game.instance.settingsManager.UpdateCraftVision(!craftVisionToggle.isToggled);
            craftVisionCheckmark.gameObject.SetActive(!craftVisionToggle.isToggled);
        }

		public void OnFullscreen ()
        {
		    // ToggleFullscreen takes no value, and the checkmark is set from the negated toggle.
		    // If the actual screen state differs, Update corrects both on a later frame.
		    Game.instance.settingsManager.ToggleFullscreen();
            fullscreenCheckmark.gameObject.SetActive(!fullscreenToggle.isToggled);
		}
			
		public void OnMulticraft ()
        {
			Game.instance.settingsManager.UpdateMulticraft(!multicraftToggle.isToggled);
            multicraftCheckmark.gameObject.SetActive(!multicraftToggle.isToggled);
		}

        public void OnCityChatNotification()
        {
            Game.instance.settingsManager.UpdateCityChatNotification(!cityChatNotificationToggle.isToggled);
            cityChatNotificationCheckmark.gameObject.SetActive(!cityChatNotificationToggle.isToggled);
        }

        public void OnWorldChatNotification()
        {
            Game.instance.settingsManager.UpdateWorldChatNotification(!worldChatNotificationToggle.isToggled);
            worldChatNotificationCheckmark.gameObject.SetActive(!worldChatNotificationToggle.isToggled);
        }

        public void OnRefillEnergyPrompt()
        {
            Game.instance.settingsManager.UpdateRefillEnergyPrompt(!refillEnergyPromptToggle.isToggled);
            refillEnergyPromptCheckmark.gameObject.SetActive(!refillEnergyPromptToggle.isToggled);
        }

		public void UpdateToggledGameOptions ()
		{
			craftVisionToggle.isToggled = Game.instance.settingsManager.craftVisionDisabled;
            craftVisionCheckmark.gameObject.SetActive(craftVisionToggle.isToggled);

			// Fullscreen is read from Screen, not from settingsManager.
			fullscreenToggle.isToggled = Screen.fullScreen;
			fullscreenCheckmark.gameObject.SetActive(Screen.fullScreen);
			
			multicraftToggle.isToggled = Game.instance.settingsManager.multicraftEnabled;
			multicraftCheckmark.gameObject.SetActive(multicraftToggle.isToggled);

		    cityChatNotificationToggle.isToggled = Game.instance.settingsManager.cityChatNotificationEnabled;
            cityChatNotificationCheckmark.gameObject.SetActive(cityChatNotificationToggle.isToggled);
            
		    worldChatNotificationToggle.isToggled = Game.instance.settingsManager.worldChatNotificationEnabled;
            worldChatNotificationCheckmark.gameObject.SetActive(Game.instance.settingsManager.worldChatNotificationEnabled);
            
            refillEnergyPromptToggle.isToggled = Game.instance.settingsManager.refillEnergyPromptEnabled;
            refillEnergyPromptCheckmark.gameObject.SetActive(Game.instance.settingsManager.refillEnergyPromptEnabled);
        }

        void Update()
        {
            // Checked every frame. Example: the toggle is on while Screen.fullScreen turns false,
            // so every option is reloaded and the toggle becomes off. From then on the two match
            // and nothing more happens.
            if (Screen.fullScreen != fullscreenToggle.isToggled)
            {
                UpdateToggledGameOptions();
            }
        }
    }
}
