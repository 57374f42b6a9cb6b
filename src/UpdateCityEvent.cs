/*
 * Applies a city update and reacts to membership changes when the message has a name entry. A null
 * name while the user already has a city counts as leaving: the name_city tutorial is reset and
 * re-triggered if the tutorial view exists, the rejoin cooldown is set, a kicked notification is
 * sent and chat disconnects. Any other name change connects chat and registers notifications. In
 * every case the city is then updated from the data.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Bellanor
{
	[Bellanor.NetworkEventMetaData()]
	public class UpdateCityEvent : NetworkEvent
	{
		public UpdateCityEvent()
		{
			
		}
		
		public override NetworkEventExecuteResult Execute()
		{
			if (data.ContainsKey("name"))
			{
				string sentName = data["name"] as string;
				
				// if I was in a city before
				if (!string.IsNullOrEmpty(Game.instance.user.City.name) && sentName == null)
				{
					var tutorial = Game.instance.data.tutorials["name_city"];
					Game.instance.user.Tutorials.UnsetFlag(tutorial.index); 
					
					var tutorialView = Game.instance.views.GetLayoutView<ViewTutorial>();
					
					if(tutorialView != null)
					{
						var tutorialControl = new name_city();
						tutorialControl.data = tutorial;
						tutorialControl.name = "TutorialNameCity";
						tutorialView.AddTutorialTrigger(tutorialControl);
					}
					
					Game.instance.user.canJoinCityLocalAt.Set(Game.instance.data.constants.cityJoinCooldown);
					
					// This runs before City.UpdateFrom, so the notification still carries the old
					// city name.
					var notification = new CityNotification
					{
						name = string.Empty,
						type = "city_user_kicked",
						data = new Dictionary<string,object>
						{
							{"cityName", Game.instance.user.City.name.value}
						}
					};
					
					Game.instance.chat.SendNotification(notification);
					Game.instance.chat.Disconnect();
				}
				else if (sentName != Game.instance.user.City.name)
				{
					// player changed city
					if(!string.IsNullOrEmpty(Game.instance.user.City.name.value))
					{
						Game.instance.user.canJoinCityLocalAt.Set(Game.instance.data.constants.cityJoinCooldown);
					}
					
					Game.instance.chat.Connect();

					var nav = Game.instance.views.GetLayoutView<ViewNavigation>();
					if (nav != null && nav.notificationsControl != null)
					{
						nav.notificationsControl.Register();
					}
				}	
			}

			Game.instance.user.City.UpdateFrom(this.data);
			return base.Execute();
		}
	}
}
