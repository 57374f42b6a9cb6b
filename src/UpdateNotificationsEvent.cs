/*
 * Merges incoming city notifications through City.MergeNotifications, appends the returned list to
 * the user's city notifications, and sends each returned entry to chat in the same order.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Bellanor
{
	[Bellanor.NetworkEventMetaData()]
	public class UpdateNotificationsEvent : NetworkEvent
	{
		[Bellanor.NetworkEventAttributeAlias("notifications")]
		public List<object> notifications;

		public UpdateNotificationsEvent()
		{
		}
		public override NetworkEventExecuteResult Execute()
		{
			var list = City.MergeNotifications(notifications, false);
			Game.instance.user.City.notifications.AddRange(list);
			foreach(var n in list)
			{
				Game.instance.chat.SendNotification(n);
			}

			return base.Execute();
		}
	}
}
