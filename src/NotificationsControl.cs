/*
 * Pops up a ChatNotificationControl for each chat broadcast with a nonzero target type, and plays
 * a sound for each. It keeps the shown controls in a list. When the list grows past
 * maxNotification it fades the oldest, and each control is removed from the list when its fade-out
 * callback arrives.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
public class NotificationsControl : Control
{
	public RectTransform notificationContent;
	public ChatNotificationControl chatNotificationPrefab;

	public int maxNotification = 4;

	/// <summary>
	/// Oldest first. Entries leave only through OnFadedOut, not when they are asked to fade.
	/// </summary>
	private List<ChatNotificationControl> notificationControl = new List<ChatNotificationControl>();

	protected override void Start()
	{
		base.Start();
		Register();
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		if (Game.instance.chat != null)
		{
			Game.instance.chat.onBroadcast -= OnBroadcast;
		}
	}

	public void Register()
	{
		//register to chat events
		if (Game.instance.chat != null)
		{
			// Removing before adding keeps repeated Register calls from subscribing twice.
			Game.instance.chat.onBroadcast -= OnBroadcast;
			Game.instance.chat.onBroadcast += OnBroadcast;
		}
	}

	private void OnBroadcast(Chat.Broadcast broadcast)
	{
		// Broadcasts with targetType 0 get no popup and no sound.
		if (broadcast.targetType == 0)
		{
			return;
		}
		// Fades the oldest Count minus maxNotification entries. For example, with a maximum of 4
		// and five entries, the first is faded, and the list holds six until its callback removes
		// it. Entries still fading are counted, and asked to fade again, on later broadcasts.
		if (this.notificationControl.Count > maxNotification)
		{
			foreach (ChatNotificationControl nControl in this.notificationControl.GetRange(0, this.notificationControl.Count - this.maxNotification))
			{
				nControl.NotificationFadeOut();
			}
		}

		var notificationControl = Control.Clone(this.chatNotificationPrefab);

		notificationControl.data = new ChatNotificationControl.NotificationData(broadcast, true, new Action<ChatNotificationControl>(this.OnFadedOut));
		notificationControl.SetParent(this.notificationContent);
		this.notificationControl.Add(notificationControl);

		Game.instance.soundManager.PlaySound(eSoundId.eSFX_ChatNotification);
	}

	private void OnFadedOut(ChatNotificationControl nControl)
	{
		this.notificationControl.Remove(nControl);
	}
}
}
