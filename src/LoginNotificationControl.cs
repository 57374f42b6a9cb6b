/*
 * Lists a queue of login broadcasts in a ListView, alternating a top/bottom flag between rows. It
 * pads with empty rows up to seven; when the queue is empty it shows only the "no notifications"
 * text.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
	public class LoginNotificationControl : ObjectControl
	{
		public TextMeshProUGUI title;
		public ListView listView;
		public TextMeshProUGUI middle;

		public bool isReverse { get; set; }

		protected override void Start()
		{
			base.Start();
			title.text = Game.instance.text.GetText("setting_notifications", true);
			middle.text = broadcasts.Count == 0 ? Game.instance.text.GetText("no_notifications", true) : string.Empty;
		}

		/// <summary>
		/// Data must be a queue of broadcasts.
		/// </summary>
		Queue<Chat.Broadcast> broadcasts { get { return data as Queue<Chat.Broadcast>; } }

		protected override void OnUpdateUI()
		{
			var count = broadcasts.Count;
			if (count == 0) return;

			// When not reversed, the first row is always top. When reversed, the first row added
			// (the queue's last element) is top only for an odd count, such as 3.
			bool isTop = count % 2 != 0 && isReverse;
			if (!isReverse) isTop = !isTop;
			bool isBottom = !isTop;
			for (int i = broadcasts.Count - 1; i >= 0; i--)
			{
				if (isReverse)
				{
					listView.InsertItem(new LoginNotificationTextControl.NotificationData(broadcasts.ElementAt(i), isTop), 0);
				}
				else
				{
					listView.AddItem(new LoginNotificationTextControl.NotificationData(broadcasts.ElementAt(i), isTop));
				}

				isTop = !isTop;
			}

			if (isBottom && isReverse)
			{
				isTop = !isTop;
			}
			// Pads to seven rows with null broadcasts, continuing the alternation; for example, 3
			// items get 4 blanks.
			for (; count < 7; count++)
			{
				listView.AddItem(new LoginNotificationTextControl.NotificationData(null, isTop));
				isTop = !isTop;
			}
		}
	}
}
