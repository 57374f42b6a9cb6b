/*
 * Mayor settings panel for the city's minimum player level and its private switch. The input is
 * clamped to 0–40 as the user types. The new value is sent with SetCityMinLevel when editing ends,
 * while turning the private switch on sends 0. Each send disables the controls and stores the
 * value locally at once, and the response handler re-enables them. OnMinLevelChange copies the
 * city's stored level back into the input and the switch.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Bellanor
{
    public class MayorCityControl : Control
    {
        public TextMeshProUGUI topTitle;
        public ButtonController exitButton;
        public TextMeshProUGUI privateText;
        public ButtonToggleController privateButton;
        public TextMeshProUGUI minPlayerLevelText;
        public InputField minPlayerLevelInput;

        ServerCommand _command = new ServerCommand();

        /// <summary>
        /// Reads the input as a number, giving 0 for text Convert.ToInt64 cannot parse, such as ""
        /// or "abc".
        /// </summary>
        long minLevel
        {
            get
            {
                try { return Convert.ToInt64(minPlayerLevelInput.text); }
                catch { return 0; }
            }
            // Writing the text raises onValueChange again, which re-enters OnMinLevel with an
            // in-range value and stops there.
            set { minPlayerLevelInput.text = value.ToString(); }
        }

        protected override void Start()
        {
            base.Start();

            Game.instance.user.City.minLevel.onChange += OnMinLevelChange;

            privateText.text = Game.instance.text.GetText("private");
            minPlayerLevelText.text = Game.instance.text.GetText("min_player_level");

            topTitle.text = Game.instance.user.City.GetName();

            // Called once by hand with null arguments, to fill the controls before any change
            // event arrives.
            OnMinLevelChange(null, null);

            privateButton.onToggled += OnPrivate;
            minPlayerLevelInput.onEndEdit.AddListener(OnMinLevelEnd);
            minPlayerLevelInput.onValueChange.AddListener(OnMinLevel);
            exitButton.onClick.AddListener(OnExit);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            Game.instance.user.City.minLevel.onChange -= OnMinLevelChange;

            privateButton.onToggled -= OnPrivate;
            minPlayerLevelInput.onEndEdit.RemoveListener(OnMinLevelEnd);
            minPlayerLevelInput.onValueChange.RemoveListener(OnMinLevel);
            exitButton.onClick.RemoveListener(OnExit);
        }

        void OnMinLevelChange(object sender, CallbackArg e)
        {
            minPlayerLevelInput.text = Game.instance.user.City.minLevel.ToString();
            // A level of 0 counts as private, so the switch is on exactly when the city has no
            // minimum.
            privateButton.isToggled = (long)Game.instance.user.City.minLevel == 0;
            privateButton.text = privateButton.isToggled ? Game.instance.text.GetText("on") : Game.instance.text.GetText("off");
            minPlayerLevelInput.interactable = !privateButton.isToggled;
        }

        void OnPrivate()
        {
            if (privateButton.isToggled)
            {
                privateButton.text = Game.instance.text.GetText("on");

                privateButton.interactable = false;
                minPlayerLevelInput.interactable = false;

                _command.onServerResponseEvent += OnServerResponse;
                _command.Send("command", "SetCityMinLevel", "minLevel", 0);

                Game.instance.user.City.minLevel.Set(0);
            }
            else
            {
                // Switching off only unlocks the input; nothing is sent until an edited level is
                // committed.
                minPlayerLevelInput.interactable = !privateButton.isToggled;
                privateButton.text = Game.instance.text.GetText("off");
            }
        }

        void OnMinLevel(string value)
        {
            // For example, typing 55 rewrites the field to 40, and a negative entry becomes 0.
            if (minLevel > 40)
            {
                minLevel = 40;
            }
            else if (minLevel < 0)
            {
                minLevel = 0;
            }
        }

        void OnMinLevelEnd(string value)
        {
            // An unchanged value sends nothing, so leaving the field without edits costs no
            // request.
            if ((long)Game.instance.user.City.minLevel != minLevel)
            {
                privateButton.interactable = false;
                minPlayerLevelInput.interactable = false;

                _command.onServerResponseEvent += OnServerResponse;
                _command.Send("command", "SetCityMinLevel", "minLevel", minLevel);

                Game.instance.user.City.minLevel.Set(minLevel);
            }
        }

        void OnServerResponse()
        {
            _command.onServerResponseEvent -= OnServerResponse;

            // Skips re-enabling when these controls are gone, for example after the window was
            // destroyed, given Unity's null comparison for destroyed objects.
            if (privateButton != null && minPlayerLevelInput != null)
            {
                privateButton.interactable = true;
                minPlayerLevelInput.interactable = !privateButton.isToggled;
            }
        }

        void OnExit()
        {
            WindowManager.instance.RemoveCurrentFullScreenWindow();
        }
    }
}
