/*
 * One row in the invitations list, bound to an Info that holds its row index and the raw
 * invitation text. The text is split on ':'. Part 0 is sent as the city id, part 1 gives the
 * displayed name, and part 2 is sent as the score. Accept and refuse both disable the buttons,
 * attach a response handler and send a command. That handler re-enables the buttons and removes
 * the invitation from the user's list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Bellanor
{
    public class CityInviteControl : SelectableObjectControl
    {
        /// <summary>
        /// This value is passed to the list as item data. The properties below unbox it, so data
        /// must hold an Info.
        /// </summary>
        public struct Info
        {
            public int index;
            public string invitation;

            public Info(int index, string invitation)
            {
                this.index = index;
                this.invitation = invitation;
            }
        }

        public Image background;
        public Material materialEven;
        public Material materialOdd;
        public TextMeshProUGUI cityName;
        public ButtonController acceptButton;
        public ButtonController refuseButton;

        ServerCommand _command = new ServerCommand();

        string invitation { get { return ((Info)data).invitation; } }
        int index { get { return ((Info)data).index; } }

        protected override void Start()
        {
            base.Start();

            acceptButton.text = Game.instance.text.GetText("accept");
            refuseButton.text = Game.instance.text.GetText("refuse");

            acceptButton.onClick.AddListener(OnAccept);
            refuseButton.onClick.AddListener(OnRefuse);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            acceptButton.onClick.RemoveListener(OnAccept);
            refuseButton.onClick.RemoveListener(OnRefuse);
        }

        protected override void OnUpdateUI()
        {
            var messages = invitation.Split(':');

            cityName.text = City.GetName(messages[1]);
            // Even indexes take materialEven and odd ones materialOdd, so row backgrounds
            // alternate.
            background.material = index % 2 == 0 ? materialEven : materialOdd;
        }

        void OnAccept()
        {
            if (Game.instance.user.canJoinCityLocalAt > DateTime.Now)
            {
                Game.instance.infoPanel.PushMessage(string.Format(Game.instance.text.GetText("warning_join_cooldown"), Utils.FormatTimeSpan((DateTime)Game.instance.user.canJoinCityLocalAt - DateTime.Now)), InfoPanel.MessageType.Error);
            }
            else
            {
                // isInCall blocks a second request while one is pending on this row's command.
                if (!_command.isInCall)
                {
                    PopupUtils.ConfirmPopupShow(
                        Game.instance.text.GetText("joining_city_title"),
                        string.Format(Game.instance.text.GetText("joining_city_body"), Utils.FormatTimeSpan(DateTime.Now.AddSeconds((double)(Game.instance.data.constants.cityJoinCooldown - 60)) - DateTime.Now)),
                        Game.instance.text.GetText("join"),
                        string.Empty,
                        () =>
                        {
                            acceptButton.interactable = false;
                            refuseButton.interactable = false;

                            var messages = invitation.Split(':');

                            // The handler is attached just before sending and detached when the
                            // reply arrives, so repeated requests do not stack handlers.
                            _command.onServerResponseEvent += OnServerResponse;
                            _command.Send("command", "AcceptCityInvite", "cityId", messages[0], "score", messages[2]);

                            // The window closes without waiting for the server's reply.
                            WindowManager.instance.RemoveCurrentFullScreenWindow();
                        }
                    );
                }
            }
        }

        void OnRefuse()
        {
            if (!_command.isInCall)
            {
                acceptButton.interactable = false;
                refuseButton.interactable = false;

                var messages = invitation.Split(':');

                _command.onServerResponseEvent += OnServerResponse;
                // Refusing sends only the score part, with no confirmation and no cooldown check.
                _command.Send("command", "RefuseInvitation", "score", messages[2]);
            }
        }

        void OnServerResponse()
        {
            acceptButton.interactable = true;
            refuseButton.interactable = true;

            _command.onServerResponseEvent -= OnServerResponse;

            // This invite either accepted or refused, so we can remove it from user's list
            // After call this remove, the linked-list 'invitations' will manage this list of invites
            Game.instance.user.invitations.Remove(invitation);
        }
    }
}
