/*
 * A single chat or city notification line with a coloured dot that can fade itself out. Its data
 * is a NotificationData holding a broadcast, a fadeOut flag and a callback. Initialize enters a
 * state machine in FadeOutIn, which waits 10 seconds and then hands over to FadeOut, which lerps
 * the text and dot alpha from 1 to 0 over 1 second. The scheduler ticks the machine only when
 * fadeOut is set. When the machine stops, onFadedOut receives this control, which then destroys
 * itself. OnUpdateUI builds the line from either a CityNotification payload or a plain player
 * message, colouring the name by sender type.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
	public class ChatNotificationControl : ObjectControl
	{
		public Image dot;
		public Sprite dotBuilding;
		public Sprite dotPlayer;
		public Sprite dotMayor;
		public TextMeshProUGUI text;

		/// <summary>
		/// Payload assigned as data. The accessors below cast data to this type, so data must be a
		/// NotificationData.
		/// </summary>
		public class NotificationData
		{
			public Chat.Broadcast broadcast;
			public bool fadeOut;
			public Action<ChatNotificationControl> onFadedOut;
			public NotificationData(Chat.Broadcast broadcast, bool fadeOut = false, Action<ChatNotificationControl> onFadedOut = null)
			{
				this.broadcast = broadcast;
				this.fadeOut = fadeOut;
				this.onFadedOut = onFadedOut;
			}
		}

		private enum NotificationType
		{
			Building,
			Player,
		}

		/// <summary>
		/// Message part of the line; it is set before Init composes the text.
		/// </summary>
		private string formatedNotification;
		private string username;
		private string usernameColor;
		private string nameColorBuilding = StylesUtils.HTML_CHAT_USER_BUILDING;
		private string nameColorPlayer = StylesUtils.HTML_CHAT_USER_PLAYER;
		private string nameColorMayor = StylesUtils.HTML_CHAT_USER_MAYOR;

		Chat.Broadcast broadcast { get { return (data as NotificationData).broadcast; } }
		bool fadeOut { get { return (data as NotificationData).fadeOut; } }
		Action<ChatNotificationControl> onFadedOut { get { return (data as NotificationData).onFadedOut; } }

        private Machine machine;

		protected override void Initialize()
		{
			base.Initialize();

            // The machine is reused across initializations, but each one enters a fresh FadeOutIn.
            // The stop handler added here is removed in Shutdown, so Initialize and Shutdown must
            // alternate to avoid duplicate handlers.
            if (machine == null)
                machine = new Machine("notificationFadeOut");
                
            Game.instance.gameScheduler.RegisterUpdate(UpdateFsm, Scheduler.Priority.Fsm);
            // Stays fully visible for 10 seconds, then fades over 1 second.
            machine.TransitionTo(new FadeOutIn(this, 10, 1));
            
            machine.onStop += OnMachineStop;

			// Restores full alpha, since a reused control may have been left faded.
			dot.color = Color.white;
			text.color = Color.white;
		}
		
		protected override void Shutdown()
		{
			base.Shutdown();

            if (machine != null)
			    machine.onStop -= OnMachineStop;
                
            Game.instance.gameScheduler.UnregisterUpdate(UpdateFsm);
		}

        class FadeOutIn : State
        {
            float _time = 0f;
            float _fadeOutInTime;
            float _fadeOutTime;

            ChatNotificationControl _notification;
            public FadeOutIn(ChatNotificationControl notification, float fadeOutInTime, float fadeOutTime)
            {
                _notification = notification;
                _fadeOutInTime = fadeOutInTime;
                _fadeOutTime = fadeOutTime;
            }

            protected override Result Update()
            {
                // Frame deltas accumulate into _time. Once _time reaches the wait time, the next
                // update switches to FadeOut with the configured fade duration.
                if (_time >= _fadeOutInTime)
                    return Result.TransitionTo(new FadeOut(_notification, _fadeOutTime));

                _time += Time.deltaTime;
                return Result.Continue;
            }
        }

        class FadeOut : State
        {
            float _time = 0f;
            float _fadeOutTime;

            ChatNotificationControl _notification;
            public FadeOut(ChatNotificationControl notification, float fadeOutTime)
            {
                _notification = notification;
                _fadeOutTime = fadeOutTime;
            }

            protected override Result Update()
            {
                // Stops the machine, which triggers OnMachineStop, if the notification or its
                // graphics are missing or inactive.
                if (_notification == null || !_notification.IsActive() || _notification.text == null || _notification.dot == null) return Result.Stop;

                // Fully transparent text ends the fade.
                if (_notification.text.color.a == 0)
                    return Result.Stop;

                _time += Time.deltaTime;

                // Alpha is 1 minus elapsed over duration, clamped by Mathf.Lerp. With a 1 s fade
                // and 0.25 s elapsed, alpha is 0.75; past the duration it is 0, and the next
                // update stops.
                _notification.text.color = new Color(_notification.text.color.r, _notification.text.color.g, _notification.text.color.b, Mathf.Lerp(1, 0, _time/_fadeOutTime));
                _notification.dot.color = new Color(_notification.dot.color.r, _notification.dot.color.g, _notification.dot.color.b, Mathf.Lerp(1, 0, _time/_fadeOutTime));
                return Result.Continue;
            }
        }
        
        /// <summary>
        /// Skips the remaining wait and starts a 1 s fade. A fade already in progress is not
        /// restarted.
        /// </summary>
        public void NotificationFadeOut()
        {
            if (!machine.InIn<FadeOut>())
                machine.TransitionTo(new FadeOut(this, 1));
        }

		/// <summary>
		/// Runs whenever the machine stops, including the early exits in FadeOut.
		/// </summary>
		void OnMachineStop(object sender, Machine.EventArgs e)
		{
			Utils.Fire(onFadedOut, this);
			Destroy(this);
		}
        
        void UpdateFsm()
        {
            // Without fadeOut the machine never advances, so the line stays until it is destroyed
            // elsewhere.
            if (fadeOut && machine.started)
                machine.Update();
        }		
		
		protected override void OnUpdateUI ()
		{
			if(broadcast != null)
			{
				dot.gameObject.SetActive(true);
				// A CityNotification payload supplies its own formatted text, name and type. Any
				// other broadcast is shown as a player chat message with a ": " separator.
				if (broadcast.data != null && broadcast.data is CityNotification)
				{
					CityNotification cityNotification = broadcast.data as CityNotification;
					cityNotification.FormatNotification(true);

					formatedNotification = cityNotification.formatedNotification;

					Init(cityNotification.initName, cityNotification.notificationType);
				}
				else
				{
					string playerName = broadcast.senderName;

					formatedNotification = broadcast.text;
                    Init(playerName, CityNotification.NotificationType.Player, true);
				}
			}
			else
			{
				dot.gameObject.SetActive(false);
				username = string.Empty;
				text.text = string.Empty;
			}
		}

		private void Init(string name, CityNotification.NotificationType type, bool isChat = false)
		{
			switch (type)
			{
				case CityNotification.NotificationType.Building:
					dot.sprite = dotBuilding;
					usernameColor = nameColorBuilding;
					break;
				case CityNotification.NotificationType.Player:

					string fullName = name;
					// The '#' suffix is dropped for display, so "name#12" becomes "name". A name
					// that starts with '#' is kept whole.
					int index = name.IndexOf('#');
					if (index >= 0)
					{
						name = index >= 1 ? name.Substring(0, index) : name; 
					}

					// The mayor check uses the stripped name. The own-player check lowercases the
					// full name and, on a match, prefixes the localized "you" text.
					bool isMayor = Game.instance.user.City.mayorName == name;

					if (fullName.ToLower() == Game.instance.user.PlayerName)
					{
						name = string.Format("{0} {1}", Game.instance.text.GetText("notification_you", true), name);
					}

					dot.sprite = isMayor ? dotMayor : dotPlayer;
					usernameColor = isMayor ? nameColorMayor : nameColorPlayer;
					break;
			}

			// usernameColor is a rich-text colour tag placed before the name. The line reads name,
			// an optional ": ", then the message in white; ForceMeshUpdate rebuilds the text mesh
			// immediately.
			username = usernameColor + name;
            string messageColor = "<color=white>";
            text.text = string.Format("{0} {1}{2}{3}", username, isChat ? ": " : string.Empty, messageColor, formatedNotification);
			text.ForceMeshUpdate();
		}
	}
}
