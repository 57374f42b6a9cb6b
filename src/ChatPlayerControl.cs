/*
 * One row of the chat list showing sender name, message, online status, mayor marking and a
 * relative timestamp. The broadcast is either a plain chat message or one carrying a
 * CityNotification. Clicking the row toggles an options panel with visit, invite and report
 * actions, and the static current field keeps only one row's panel open. Invite and report go
 * through a confirmation popup and record the sender in the chat's invited or reported maps, which
 * disable the matching button on later selections. Every row subscribes to the static updateTime
 * event so ChatControl can refresh all timestamps at once.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
	public class ChatPlayerControl : ObjectControl
	{
		private bool _isSelected;
		public Image statusImage;
		public Sprite onlineSprite;
		public Sprite offlineSprite;
		public TextMeshProUGUI playerName;
		public TextMeshProUGUI text;
		public TextMeshProUGUI timestamp;
		public Material normalPlayer;
		public Material mayorPlayer;
		public Image mayorIcon;
		public ButtonController selectionButton;
		public RectTransform optionsPanel;
		public ButtonController visitButton;
		public ButtonController inviteButton;
		public ButtonController reportButton;
		public ConfirmSmallControl confirmPrefab;

		/// <summary>
		/// The row whose options panel was last toggled. Selecting a different row closes this
		/// one's panel first.
		/// </summary>
		public static ChatPlayerControl current;
		/// <summary>
		/// Shared by all rows: each adds UpdateTimeStamp in Start and removes it in OnDestroy.
		/// </summary>
		public static System.Action updateTime;

		protected override void Start()
		{
			base.Start();

			selectionButton.onClick.AddListener(OnSelection);
			visitButton.onClick.AddListener(OnVisit);
			inviteButton.onClick.AddListener(OnInvite);
			reportButton.onClick.AddListener(OnReport);
			visitButton.text = Game.instance.text.GetText("visit", true);
			inviteButton.text = Game.instance.text.GetText("chat_confirm_invite", true);
			reportButton.text = Game.instance.text.GetText("chat_confirm_report", true);
			updateTime += UpdateTimeStamp;
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();			
			selectionButton.onClick.RemoveListener(OnSelection);
			visitButton.onClick.RemoveListener(OnVisit);
			inviteButton.onClick.RemoveListener(OnInvite);
			reportButton.onClick.RemoveListener(OnReport);
			updateTime -= UpdateTimeStamp;
		}

		Chat.Broadcast broadcast { get { return data as Chat.Broadcast; } }
		/// <summary>
		/// Null when the broadcast's payload is not a CityNotification.
		/// </summary>
		CityNotification cityNotification { get { return broadcast.data is CityNotification ? broadcast.data as CityNotification : null; } }

		protected override void OnUpdateUI()
		{
			if (broadcast != null)
			{
				if (cityNotification != null)
				{
                    cityNotification.FormatNotification(false);

					// Building notifications show initName unchanged; others cut it at '#', so
					// "name#7" gives "name".
					if (cityNotification.building != null)
					{
						playerName.text = cityNotification.initName;
					}
					else
					{
                        playerName.text = cityNotification.initName.Substring(0, cityNotification.initName.IndexOf('#'));
                    }

					text.text = cityNotification.formatedNotification;
					// City notifications identify the mayor and the local player by lowercased
					// name; plain broadcasts below compare sender ids instead.
					if (Game.instance.user.City.mayorPlayerName == cityNotification.name.ToLower())
					{
						mayorIcon.gameObject.SetActive(true);
						playerName.fontSharedMaterial = mayorPlayer;
					}
					else
					{
						playerName.fontSharedMaterial = normalPlayer;
					}
					// The local player always shows as online. Anyone else is checked with the
					// city's isOffline.
					if(Game.instance.user.PlayerName == cityNotification.name.ToLower())
					{
						statusImage.sprite = onlineSprite;
					}
					else
					{
						statusImage.sprite = Game.instance.user.City.isOffline(cityNotification.name.ToLower()) ? offlineSprite : onlineSprite;
					}
				}
				else
				{
					playerName.text = broadcast.senderName.Substring(0, broadcast.senderName.IndexOf('#'));
					
					text.text = broadcast.text;
					if (Game.instance.user.City.mayorId == broadcast.senderId)
					{
						mayorIcon.gameObject.SetActive(true);
						playerName.fontSharedMaterial = mayorPlayer;
					}
					else
					{
						playerName.fontSharedMaterial = normalPlayer;
					}
					if(Game.instance.user.Id == broadcast.senderId)
					{
						statusImage.sprite = onlineSprite;
					}
					else
					{
						statusImage.sprite = Game.instance.user.City.isOffline(broadcast.senderId) ? offlineSprite : onlineSprite;
					}
				}
				UpdateTimeStamp();
			}
		}

		void UpdateTimeStamp()
		{
			if (cityNotification != null)
			{
				// City notifications use their score field as the Unix time; plain broadcasts use
				// their time field.
				timestamp.text = Utils.FormatTimeAgo(Utils.FromUnixTime(cityNotification.score).ToLocalTime());
			}
			else if (broadcast != null)
			{
				timestamp.text = Utils.FormatTimeAgo(Utils.FromUnixTime(broadcast.time).ToLocalTime());
			}
		}

		void OnSelection()
		{
			// Rows with no sender id, or from the local player, do not open options.
			if (broadcast.senderId != null && broadcast.senderId != Game.instance.user.Id)
			{
				if (current != this && current != null)
				{
					current._isSelected = false;
					current.optionsPanel.gameObject.SetActive(false);
				}
				current = this;
				// Clicking the same row again closes its panel.
				_isSelected = !_isSelected;
				optionsPanel.gameObject.SetActive(_isSelected);

				if (_isSelected)
				{
					reportButton.interactable = !Game.instance.chat.reportedPlayers.ContainsKey(broadcast.senderId);
					// Invite is shown only when the sender is not a city member. It is enabled
					// only if the sender is not yet in invitedPlayers.
					inviteButton.gameObject.SetActive(Game.instance.user.City.members.Count(x => x.id == broadcast.senderId) == 0);
					inviteButton.interactable = inviteButton.gameObject.activeInHierarchy && !Game.instance.chat.invitedPlayers.ContainsKey(broadcast.senderId);
				}
			}
		}

		void OnVisit()
		{
			ViewNavigation viewNavigation = Game.instance.views.GetLayoutView<ViewNavigation>();
			// Closes any open chat panel, then sends the visit command with the lowercased sender
			// name.
			if (viewNavigation != null && viewNavigation.GetNavigationControl().chatControl != null)
			{
				NavigationControl control = viewNavigation.GetNavigationControl();
				if(control != null && control.chatControl != null)
				{
					control.chatControl.OnExit();
				}
			}
			Game.instance.ServerSend("command", "VisitUser", "playername", broadcast.senderName.ToLower());
		}
		
		void OnInvite()
		{
			ConfirmSmallControl confirm = Clone(confirmPrefab);
			// The popup removes itself on any result, and only Confirm changes state. The same
			// pattern is used for reporting below.
			confirm.callback += (ConfirmSmallControl.DialogResult result) =>
			{
				if(result == ConfirmSmallControl.DialogResult.Confirm)
				{
					inviteButton.interactable = false;
					Game.instance.ServerSend("command", "InviteCityMember", "memberName", broadcast.senderName.ToLower());
					Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("info_invite_sent", true), InfoPanel.MessageType.Info);
					// Recording the id keeps the invite button disabled for this sender on later
					// selections.
					Game.instance.chat.invitedPlayers.Add(broadcast.senderId, 0);
				}
				WindowManager.instance.RemovePopupWindow(confirm);
			};
			confirm.topTitle.text = Game.instance.text.GetText("chat_confirm_invite", true);
			WindowManager.instance.SetSystemPopupWindow(confirm, true, false);
		}

		void OnReport()
		{
			ConfirmSmallControl confirm = Clone(confirmPrefab);
			confirm.callback += (ConfirmSmallControl.DialogResult result) =>
			{
				if(result == ConfirmSmallControl.DialogResult.Confirm)
				{
					reportButton.interactable = false;
					Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("info_report_sent", true), InfoPanel.MessageType.Info);
					Game.instance.chat.reportedPlayers.Add(broadcast.senderId, 0);
				}
				WindowManager.instance.RemovePopupWindow(confirm);
			};
			confirm.topTitle.text = Game.instance.text.GetText("chat_confirm_report", true);
			WindowManager.instance.SetSystemPopupWindow(confirm, true, false);
		}
	}
}
