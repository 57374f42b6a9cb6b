/*
 * Renders one chat broadcast as a row with a name, a message and a timestamp. City notifications
 * are turned into localized messages by their type string. Any other broadcast shows the sender
 * name and raw text. Init applies the name, picks a name material for buildings, players or the
 * mayor, and sets the background by row parity.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;
using System.Xml.Serialization;
using Common;

namespace Bellanor
{
public class LoginNotificationTextControl : SelectableObjectControl
{
	public TextMeshProUGUI username;
	public Material nameBuilding;
	public Material namePlayer;
	public Material nameMayor;
	public Material lightMat;
	public Material darkMat;
	public Sprite invisible;
	public Image background;

	public TextMeshProUGUI text;
	public TextMeshProUGUI timestamp;

	/// <summary>
	/// The row's data. isOdd chooses between the light and dark background materials.
	/// </summary>
	public class NotificationData
	{
		public Chat.Broadcast broadcast;
		public bool isOdd;
		public NotificationData(Chat.Broadcast broadcast, bool isOdd = false)
		{
			this.broadcast = broadcast;
			this.isOdd = isOdd;
		}
	}

	/// <summary>
	/// Both accessors assume data is a NotificationData. Any other value, or null, throws on
	/// access.
	/// </summary>
	bool isOdd
	{
		get
		{
			return (data as NotificationData).isOdd;
		}
	}

	Chat.Broadcast broadcast
	{
		get
		{
			return (data as NotificationData).broadcast;
		}
	}

	/// <summary>
	/// Selects the name material in Init; only Player adds the you-prefix and the mayor check.
	/// </summary>
	enum NotificationType
	{
		Building,
		Player
	};

	protected override void Initialize()
	{
		base.Initialize();

		username.color = Color.white;
		text.color = Color.white;

		username.text = string.Empty;
		text.text = string.Empty;
		timestamp.text = string.Empty;
	}

	protected override void OnUpdateUI()
	{
		if (broadcast != null)
		{
			if (broadcast.data != null && broadcast.data is CityNotification)
			{
				CityNotification notification = broadcast.data as CityNotification;

				// The notification's score is read as Unix time and shown as time elapsed in local
				// time.
				timestamp.text = Utils.FormatTimeAgo(Utils.FromUnixTime(notification.score).ToLocalTime());

				//General formatted string
				string notificationString = string.Empty;

				//Get formatted notification string based on type
				if (notification.type == "investment")
				{
					// An unrecognized type string calls no Init and leaves the message empty, so
					// the name keeps its earlier text.
					Init(notification.name, NotificationType.Player);

					var data = Game.instance.user.City.GetImprovementData(notification.playerInvestment.family);

					if (data == null)
					{
						// When the city has no current building of that family, the first entry of
						// the family's data list is used instead.
						data = Game.instance.data.ImprovementFamilies[notification.playerInvestment.family][0];
					}

					notificationString = string.Format(
							Game.instance.text.GetText("notif_city_investment"),
							Utils.abreviateNumber(notification.playerInvestment.total, 1),
							Game.instance.data.FindImprovementName(data)
					);
				}
				else if (notification.type == "add_member")
				{
					Init(notification.name, NotificationType.Player);
					notificationString = Game.instance.text.GetText("notif_city_new_member");
				}
                else if (notification.type == "city_leave")
                {
                    Init(notification.name, NotificationType.Player);
                    notificationString = Game.instance.text.GetText("notif_city_left_member");
                }
                else if (notification.type == "city_kick")
                {
                    // The kicked player's name comes from data["id"]. A missing key throws, while
                    // a non-string value gives null.
                    string kickedPlayerName = notification.data["id"] as string;
                    Init(notification.name, NotificationType.Player);
                    notificationString = string.Format(Game.instance.text.GetText("notif_city_kick_member"), kickedPlayerName);
                }
                else if(notification.type == "city_user_kicked")
                {
                    string cityName = notification.data["cityName"] as string;
                    Init(notification.name, NotificationType.Player);
                    // A city name that is missing or not a string is shown as empty text.
                    notificationString = string.Format(Game.instance.text.GetText("notif_city_user_kicked"), cityName ?? string.Empty);
                }
				else if (notification.type == "building_up")
				{
					var buildingData = Game.instance.user.City.GetImprovementData(notification.building.family);

					if(buildingData == null)
					{
						buildingData = Game.instance.data.ImprovementFamilies[notification.building.family][0];
					}

					Init(Game.instance.data.FindImprovementName(buildingData), NotificationType.Building);

					notificationString = string.Format(
							Game.instance.text.GetText("notif_city_building_levelup"),
							buildingData.level
					);
				}
				else if (notification.type == "building_down")
				{
					var buildingData = Game.instance.user.City.GetImprovementData(notification.building.family);

					if (buildingData == null)
					{
						buildingData = Game.instance.data.ImprovementFamilies[notification.building.family][0];
					}

					Init(Game.instance.data.FindImprovementName(buildingData), NotificationType.Building);

					notificationString = string.Format(
							Game.instance.text.GetText("notif_city_building_leveldown"),
							buildingData.level
					);
				}
                else if (notification.type == "building_removed")
				{
					// Always uses the family's first entry and its raw name, not the localized
					// improvement name the other building types use.
					var buildingData = Game.instance.data.ImprovementFamilies[notification.building.family][0];
					Init(buildingData.name, NotificationType.Building);
					notificationString = Game.instance.text.GetText("notif_city_building_removed");
				}
				else if (notification.type == "building_new")
				{
					var buildingData = Game.instance.user.City.GetImprovementData(notification.building.family);

					if (buildingData == null)
					{
						buildingData = Game.instance.data.ImprovementFamilies[notification.building.family][0];
					}

					Init(Game.instance.data.FindImprovementName(buildingData), NotificationType.Building);
					notificationString = Game.instance.text.GetText("notif_city_building_new");
				}
                else if(notification.type == "city_invite")
                {
                    Init(notification.name, NotificationType.Player);
                    string invitedPlayerName = notification.data["name"] as string;
                    // Empty prefix and suffix leave the invited name unchanged.
                    invitedPlayerName = string.Format("{0}{1}{2}", string.Empty, invitedPlayerName, string.Empty);
                    notificationString = string.Format(Game.instance.text.GetText("notif_player_invite"), invitedPlayerName);
                }
				//displays the username without "#" or name indended to search for.
				var usernameText = this.username.text.IndexOf('#');
				// Trims the shown name at '#' and adds a trailing space. For example, "abc#12"
				// becomes "abc ". When '#' is the first character, the whole text is kept and only
				// the space is added.
				if (usernameText >= 0)
				{
					this.username.text = string.Format("{0} ", usernameText >= 1 ? this.username.text.Substring(0, usernameText) : this.username.text);
				}

				// Makes TextMesh Pro rebuild the name mesh now, after the text change.
				this.username.ForceMeshUpdate();

				//Populate notification string
				this.text.text = notificationString;
			}
			else
			{
				//displays the username without "#" or name indended to search for.
				var index = broadcast.senderName.IndexOf('#');

				var _username = broadcast.senderName;
				
				// Here everything from '#' on is removed with no trailing space. For example,
				// "abc#12" gives "abc", and a name starting with '#' becomes empty.
				if(index >= 0)
				{
					_username = _username.Substring(0, index);
				}

				Init(_username, NotificationType.Player);

				//Populate notification string
				this.text.text = broadcast.text;
				this.timestamp.text = string.Empty;
			}
		}
		else
		{
			username.text = string.Empty;
			text.text = string.Empty;
			timestamp.text = string.Empty;

			// With no broadcast, Init is never called, so the background material is set here
			// directly.
			background.material = isOdd ? lightMat : darkMat;
		}
	}

	void Init(string name, NotificationType type)
	{		
		switch (type)
		{
			case NotificationType.Building:
				username.fontSharedMaterial = nameBuilding;
				break;
			case NotificationType.Player:
				// Only the incoming name is lower-cased before the comparison. When it matches,
				// the localized "you" text is put in front of it.
				if (name.ToLower() == Game.instance.user.PlayerName)
				{
					name = string.Format("{0} {1}",Game.instance.text.GetText("notification_you"), name);
				}

				// The mayor material depends on the broadcast sender's id, not on the name passed
				// in.
				var localPlayer = Game.instance.user.City.mayorId == broadcast.senderId;
				
				username.fontSharedMaterial = localPlayer ? nameMayor : namePlayer;
				break;
		}

		username.text = name;

		background.enabled = true;
		// Also re-enables the background, for rows that reach Init.
		background.material = isOdd ? lightMat : darkMat;
	}
}
}
