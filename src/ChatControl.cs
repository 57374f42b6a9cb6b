/*
 * Chat panel with two channel tabs, World and City. On Start it restores the last tab from the
 * game cookie and rebuilds the message list from the chat's stored broadcasts for that channel. It
 * also subscribes to new broadcasts and population changes and begins requesting ChatUpdate every
 * CHAT_UPDATE_INTERVAL seconds. A broadcast for the shown channel is appended as a row; one for
 * the other channel only lights that tab's notification image when the settings allow it. Sending
 * trims the input, posts it to the current channel and clears the field, and the Return key does
 * the same. OnDestroy removes every handler Start added and then fires onDestroy.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
	public class ChatControl : Control
	{
		public InputField chatInput;
		public Text placeholder;
		public Button exitPanel;
		public ButtonController chatSendButton;
		public ButtonToggleController worldButton;
		public ButtonToggleController cityButton;
		public ChatPlayerControl chatPlayerPrefab;
		public RectTransform chatContent;
		public Image worldNotificationImage;
		public Image cityNotificationImage;
		public Button warningButton;
		public TextMeshProUGUI warningText;
		/// <summary>
		/// Seconds between the population refresh requests made by UpdatePopulations.
		/// </summary>
		private static int CHAT_UPDATE_INTERVAL = 10;

		/// <summary>
		/// Fired from OnDestroy through Utils.Fire so an owner can react to the panel closing.
		/// </summary>
		public System.Action onDestroy { get; set; }

		private Chat.Target _currentChannel = Chat.Target.City;
		/// <summary>
		/// The setter rebuilds the list only when the channel actually changes, so assigning the
		/// same value does nothing.
		/// </summary>
		private Chat.Target currentChannel
		{
			get
			{
				return _currentChannel;
			}

			set
			{
				if (_currentChannel != value)
				{
					_currentChannel = value;
					UpdateUI();
				}
			}
		}

		protected override void Start ()
		{
			base.Start();

			// The saved tab defaults to World when none was stored. The field starts at City, so a
			// saved City would not trigger the setter; the else branch calls UpdateUI directly to
			// build the list anyway.
			Chat.Target lastTab = (Chat.Target)Game.instance.gameCookie.GetInt("ChatTab", (int)Chat.Target.World);

			if(currentChannel != lastTab)
			{
				currentChannel = lastTab;
			}
			else
			{
				UpdateUI();
			}

			// Only the button matching the restored channel is toggled on.
			if (_currentChannel == Chat.Target.World)
			{
				worldButton.isToggled = true;
			}
			else if (_currentChannel == Chat.Target.City)
			{
				cityButton.isToggled = true;
			}

			Game.instance.chat.onBroadcast += OnBroadcast;
			Game.instance.chat.onChannelPopulationChanged += OnPopulationChanged;
			worldButton.onClick.AddListener(OnWorldChannel);
			cityButton.onClick.AddListener(OnCityChannel);
			chatInput.onValueChange.AddListener(OnValueChange);
			chatSendButton.onClick.AddListener(OnChatSend);
			exitPanel.onClick.AddListener(OnExit);
			warningText.text = Game.instance.text.GetText("warning_first_chat_open", true);
			int val = Game.instance.gameCookie.GetInt("warning_chat");
			warningButton.gameObject.SetActive(val == 0);
			warningButton.onClick.AddListener(OnWarning);

			// Labels show the title plus the cached population, or 1 when none has been received
			// yet, as in "title (1)". OnPopulationChanged overwrites them later.
			worldButton.buttonText.text = string.Format("{0} ({1})", Game.instance.text.GetText("chat_world_title", true), Game.instance.chat.channelPopulations.ContainsKey((long)Chat.Target.World) ? Game.instance.chat.channelPopulations[(long)Chat.Target.World] : 1);
			cityButton.buttonText.text = string.Format("{0} ({1})", Game.instance.text.GetText("chat_city_title", true), Game.instance.chat.channelPopulations.ContainsKey((long)Chat.Target.City) ? Game.instance.chat.channelPopulations[(long)Chat.Target.City] : 1);
			placeholder.text = Game.instance.text.GetText("chat_enter_text", true);

			ActivateChatInput();

			Game.instance.soundManager.PlaySound(eSoundId.eSFX_CardListOpen);
			UpdatePopulations();
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();

			// Chat may already be gone during shutdown, so its events are detached only while it
			// exists.
			if (Game.instance.chat != null) {
                Game.instance.chat.onBroadcast -= OnBroadcast;
				Game.instance.chat.onChannelPopulationChanged -= OnPopulationChanged;
			}

			worldButton.onClick.RemoveListener(OnWorldChannel);
			cityButton.onClick.RemoveListener(OnCityChannel);
			chatInput.onValueChange.RemoveListener(OnValueChange);
			chatSendButton.onClick.RemoveListener(OnChatSend);
			exitPanel.onClick.RemoveListener(OnExit);
			warningButton.onClick.RemoveListener(OnWarning);
			Utils.Fire(onDestroy);
		}

		void UpdateUI()
		{
			// All existing rows are destroyed before one row is cloned per stored broadcast of the
			// current channel.
			Utils.DestroyChildren(chatContent, true);

			foreach(var entry in Game.instance.chat.GetBroadcasts(_currentChannel))
			{
				ChatPlayerControl control = Clone<ChatPlayerControl>(chatPlayerPrefab);
				control.data = entry;
				control.SetParent(chatContent);
			}
		}

		void OnBroadcast(Chat.Broadcast broadcast)
		{
			Chat.Target broadcastTarget = (Chat.Target)broadcast.targetType;
			if (broadcastTarget == _currentChannel)
			{
				ChatPlayerControl control = Clone<ChatPlayerControl>(chatPlayerPrefab);
				control.data = broadcast;
				control.SetParent(chatContent);

				ActivateChatInput();
				// Refreshes the relative timestamp of every row through the static updateTime
				// event that each row subscribes to.
				Utils.Fire(ChatPlayerControl.updateTime);
			}
			else
			{
				// A broadcast for a channel not on screen only marks that channel's tab, and only
				// if its notification setting is on. Other target types are ignored.
				switch (broadcastTarget)
				{
					case Chat.Target.City:
						if(Game.instance.settingsManager.cityChatNotificationEnabled == true)
						{
							cityNotificationImage.gameObject.SetActive(true);
						}
						break;
					case Chat.Target.World:
						if (Game.instance.settingsManager.worldChatNotificationEnabled == true)
						{
							worldNotificationImage.gameObject.SetActive(true);
						}
						break;
				}

			}
		}

		void OnPopulationChanged(long type, long pop)
		{
			// Any type other than City updates the World label.
			if (type == (long)Chat.Target.City)
				cityButton.buttonText.text = string.Format("{0} ({1})", Game.instance.text.GetText("chat_city_title", true), pop);
			else
				worldButton.buttonText.text = string.Format("{0} ({1})", Game.instance.text.GetText("chat_world_title", true), pop);
		}

		void OnChatSend()
		{
			// Whitespace-only input is not sent; the field is refocused instead. A sent message
			// also dismisses the first-chat warning through OnWarning.
			if(!string.IsNullOrEmpty(chatInput.text.Trim()))
			{
				Game.instance.chat.SendMessage(chatInput.text.Trim(), _currentChannel);

				chatInput.text = string.Empty;
				OnWarning();
			}
			else
			{
				chatInput.ActivateInputField();
			}
		}

		void OnValueChange(string value)
		{
			// The send button is enabled only while the trimmed text is non-empty.
			bool isInteractable = chatInput.text.Trim().Length > 0;
			chatSendButton.interactable = isInteractable;
		}

		void OnWorldChannel()
		{
			worldNotificationImage.gameObject.SetActive(false);
			currentChannel = Chat.Target.World;
			// The tab is saved so the next Start reopens it.
			Game.instance.gameCookie.SetInt("ChatTab", (int)currentChannel);
			ActivateChatInput();
		}

		void OnCityChannel()
		{
			cityNotificationImage.gameObject.SetActive(false);
			currentChannel = Chat.Target.City;
			Game.instance.gameCookie.SetInt("ChatTab", (int)currentChannel);
			ActivateChatInput();
		}

		void ActivateChatInput()
		{
		}

		public void OnExit()
		{
			Destroy(this);
		}

		void OnWarning()
		{
			// The warning is hidden once and "warning_chat" is set to 1; Start shows it only while
			// that value is 0.
			if(warningButton.gameObject.activeInHierarchy == true)
			{
				warningButton.gameObject.SetActive(false);
				Game.instance.gameCookie.SetInt("warning_chat", 1);
			}
		}

		void Update()
		{
            // Return behaves like the send button, so empty input only refocuses the field.
            if (Input.GetKeyUp(KeyCode.Return))
            {
                OnChatSend();
            }
		}

		void UpdatePopulations()
		{
			// Each call schedules the next, so ChatUpdate is requested every 10 seconds until this
			// component's coroutines stop, for example when it is destroyed.
			Game.instance.ServerSend("command", "ChatUpdate");
			StartCoroutine(TimerUtils.CallbackIn(CHAT_UPDATE_INTERVAL, UpdatePopulations));
		}
	}
}
