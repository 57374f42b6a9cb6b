/*
 * Lists cities the player can join and lets them start a new one. Start subscribes to the server's
 * cities event and then sends a GetCities request. Each reply rebuilds the list from its
 * candidates. The create button checks the join cooldown, then opens a name popup whose accept
 * button sends CreateCity through the same command and closes the window. OnDestroy detaches the
 * listeners that Start added.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Bellanor
{
    public class CityFinderControl : Control
    {
        public ButtonController exitButton;
        public ButtonController createButton;
        public TextMeshProUGUI topTitle;
        public TextMeshProUGUI emptyListText;
        public ListView listView;

        /// <summary>
        /// One command object carries both the GetCities request and any later CreateCity request,
        /// so Start must create it before OnCreate can run.
        /// </summary>
        ServerCommand _command;

        protected override void Start()
        {
            base.Start();

            // Listen to cities event
            Game.instance.serverEventDispatcher.AddListener<GetCitiesEvent>(OnCitiesEvent, NetworkEventDispatcher.Priority.Normal);

            _command = new ServerCommand();
            _command.Send("command", "GetCities");

            topTitle.text = Game.instance.text.GetText("city_finder");
            createButton.text = Utils.FormatTitle(Game.instance.text.GetText("create"));

            createButton.onClick.AddListener(OnCreate);
            exitButton.onClick.AddListener(OnExit);

            Game.instance.soundManager.PlaySound(eSoundId.eSFX_MenuOpen);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            // Remove event listener
            Game.instance.serverEventDispatcher.RemoveListener<GetCitiesEvent>(OnCitiesEvent);

            createButton.onClick.RemoveListener(OnCreate);
            exitButton.onClick.RemoveListener(OnExit);
        }

        void OnCitiesEvent(object sender, NetworkEventDispatcher.EventArgs e)
        {
            // The list is cleared on every reply, so a repeated event replaces the entries instead
            // of appending duplicates.
            listView.DeleteAll();

            var evt = e.evt as GetCitiesEvent;
            if (evt.candidates != null && evt.candidates.Count > 0)
            {
                emptyListText.text = string.Empty;

                foreach (System.Collections.Generic.Dictionary<string, object> candidate in evt.candidates)
                {
                    var city = new City();
                    city.UpdateFrom(candidate);
                    city.Init(null);
                    // The id comes from the candidate's "_id" entry. A missing key throws from the
                    // dictionary indexer, and a non-string value leaves id null.
                    city.id = candidate["_id"] as string;

                    listView.AddItem(city);
                }
            }
            else
            {
                emptyListText.text = Game.instance.text.GetText("no_available_city_found");
            }
        }

        void OnCreate()
        {
            // A canJoinCityLocalAt still in the future means the cooldown is running, and the
            // warning shows the time left.
            if (Game.instance.user.canJoinCityLocalAt > DateTime.Now)
            {
                Game.instance.infoPanel.PushMessage(string.Format(Game.instance.text.GetText("warning_join_cooldown"), Utils.FormatTimeSpan((DateTime)Game.instance.user.canJoinCityLocalAt - DateTime.Now)), InfoPanel.MessageType.Error);
            }
            else
            {
                // With an empty city name the button only closes the window, and no popup appears.
                if (string.IsNullOrEmpty(Game.instance.user.City.name))
                {
                    OnExit();
                }
                else
                {
                    var popup = PopupUtils.TextInputPopupShow(
                        Game.instance.text.GetText("create_city_title"),
                        string.Empty,
                        string.Format(Game.instance.text.GetText("create_city_warning"), Utils.FormatTimeSpan(DateTime.Now.AddSeconds(Game.instance.data.constants.cityJoinCooldown - 60) - DateTime.Now)),
                        Game.instance.text.GetText("accept"),
                        20,
                        InputField.CharacterValidation.Alphanumeric,
                        true,
                        true,
                        false
                    );

                    // Accept stays disabled until the value-change handler sees a trimmed name of
                    // 6 to 20 characters; for example, "ab" keeps it off and "Harbor" turns it on.
                    popup.positiveButton.interactable = false;

                    popup.positiveButton.onClick.AddListener(() =>
                    {
                        _command.Send("command", "CreateCity", "cityName", popup.inputField.text.Trim());

                        OnExit();
                    });

                    popup.inputField.onValueChange.AddListener((string value) =>
                    {
                        var text = value.Trim();
                        popup.positiveButton.interactable = (text.Length < 6 || text.Length > 20) ? false : true;
                    });
                }
            }
        }

        void OnExit()
        {
            WindowManager.instance.RemoveCurrentFullScreenWindow();
        }
    }
}
