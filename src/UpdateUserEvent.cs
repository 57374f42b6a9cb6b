/*
 * Updates the user from the message. When the player name goes from empty to set, it connects chat
 * if a city name exists and registers notifications. It returns Stop directly.
 */
using UnityEngine;

namespace Bellanor
{
	[Bellanor.NetworkEventMetaData()]
	public class UpdateUserEvent : NetworkEvent
	{
		public UpdateUserEvent()
		{
		}
		public override NetworkEventExecuteResult Execute()
		{
			// This is read before UpdateFrom so that the change from empty can be detected
			// afterwards.
			bool nameWasEmpty = string.IsNullOrEmpty((string)Game.instance.user.PlayerName);
			Game.instance.user.UpdateFrom(this.data);

			if (nameWasEmpty && !string.IsNullOrEmpty((string)Game.instance.user.PlayerName))
			{
				// name changed from empty to something.
				if (!string.IsNullOrEmpty((string)Game.instance.user.City.name))
				{
					Game.instance.chat.Connect();
				}

				var nav = Game.instance.views.GetLayoutView<ViewNavigation>();
				if (nav != null && nav.notificationsControl != null)
				{
					nav.notificationsControl.Register();
				}
			}
			
			return NetworkEventExecuteResult.Stop;
		}
	}
}
