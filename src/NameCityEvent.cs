/*
 * Handles the server reply to naming a city. On success it stores the name, connects chat and
 * registers notifications when the navigation view has them. Otherwise it clears a placeholder
 * name and shows a name-taken error. It returns Stop either way.
 */
using UnityEngine;
using Bellanor;

namespace Bellanor
{
	[NetworkEventMetaData()]
	public class NameCityEvent : NetworkEvent
	{
		public NameCityEvent ()
		{
		}

		/// <summary>
		/// Success means the message is exactly "success"; any other value, null included, counts
		/// as failure.
		/// </summary>
		public bool isSuccess { get { return this.message == "success"; } }
		
		[NetworkEventAttributeAlias("message")]
		public string message;
		
		[NetworkEventAttributeAlias("name")]
		public string name;
		
		public override NetworkEventExecuteResult Execute ()
		{
			if(this.isSuccess)
			{
				Game.instance.user.City.name.Set(name);
				Game.instance.chat.Connect();
				ViewNavigation view = Game.instance.views.GetLayoutView<ViewNavigation>();
				if(view != null && view.notificationsControl != null)
				{
					view.notificationsControl.Register();
				}
			}
			else
			{
				if(Game.instance.user.City.name == " ")
				{
					Game.instance.user.City.name.Set(null);
				}
				Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("city_name_already_taken"), InfoPanel.MessageType.Error);
			}
			
			return NetworkEventExecuteResult.Stop;			
		}
	}
}
