/*
 * Builds the notifications tab. Start creates one SettingInfo per push-notification key, clones a
 * ToggleSettingControl row under content for each, and binds the two. Each SettingInfo reads its
 * starting value from the user's settings. On click it stores the opposite of the toggle's current
 * state and shows the checkmark to match.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Bellanor
{
    /// <summary>
    /// Links one user-setting key to one toggle row. The name is both the settings key and the text
    /// key of the description.
    /// </summary>
    class SettingInfo
    {
        public string name;
        private ToggleSettingControl _toggleControl;
        public void SetToggle(ToggleSettingControl toggle) 
        {
            _toggleControl = toggle;
            // The click listener is attached before the initial state is set. The isToggled
            // assignment below then only syncs what is shown.
            _toggleControl.settingToggle.onClick.AddListener(OnSetting);
            bool isToggled = Game.instance.user.Settings.GetSetting(name);
            _toggleControl.settingToggle.isToggled = isToggled;
            _toggleControl.checkmark.gameObject.SetActive(isToggled);
            toggle.descriptionText.text = Game.instance.text.GetText(name);
        }

        void OnSetting()
        {
            _toggleControl.checkmark.gameObject.SetActive(!_toggleControl.settingToggle.isToggled);
            Game.instance.user.Settings.SetSetting(name, !_toggleControl.settingToggle.isToggled);
        }
    }
    public class SettingsNotificationsControl : Control
	{
        public ToggleSettingControl settingTogglePrefab;
        public RectTransform content;
        private List<SettingInfo> _settings;

        protected override void Start()
        {
            base.Start();

            // The order of this list is the order of the rows in content.
            _settings = new List<SettingInfo>()
            {
                new SettingInfo()
                {
                    name = "craft_push_notifications"
                },
                new SettingInfo()
                {
                    name = "quest_push_notifications"
                },
                new SettingInfo()
                {
                    name = "trade_push_notifications"
                },
                new SettingInfo()
                {
                    name = "module_upgrade_push_notifications"
                }
            };

            foreach (SettingInfo si in _settings)
            {
                ToggleSettingControl settingControl = Clone(settingTogglePrefab, false);
                settingControl.SetParent(content);
                si.SetToggle(settingControl);
            }
        }

        protected override void OnDestroy()
        {
			base.OnDestroy();
        }
    }

    /// <summary>
    /// Only holds references for the row prefab. SettingInfo fills them and handles the clicks.
    /// </summary>
    public class ToggleSettingControl : Control
    {
        public ButtonToggleController settingToggle;
        public UnityEngine.UI.Image checkmark;
        public TMPro.TextMeshProUGUI descriptionText;
    }
}
