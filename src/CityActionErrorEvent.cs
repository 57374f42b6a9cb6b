/*
 * Turns a city error code from the server into a localized error message on the info panel. The
 * three recognized codes are the public static strings below. Any other code shows nothing, and
 * every path ends by returning the base result.
 */
using UnityEngine;
using Bellanor;

namespace Bellanor
{
	[NetworkEventMetaData()]
	public class CityActionErrorEvent : NetworkEvent
	{
		public CityActionErrorEvent ()
		{
		}
		
		[NetworkEventAttributeAlias("error")]
		public string error;
		
		public static string CITY_ERROR_FULL = "city_full";
		public static string CITY_INVITE_INVALID_USER = "city_invite_invalid_user";
		public static string CITY_INVITE_OWN_MEMBER = "city_invite_own_member";
		
		public override NetworkEventExecuteResult Execute ()
		{
			if (error == CITY_ERROR_FULL)
			{
				// A city name that is a single space is cleared to null here, so a failed join
				// does not leave that value behind.
				if (Game.instance.user.City.name == " ")
				{
					Game.instance.user.City.name = null;
				}
				
				Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("error_city_join_full"), InfoPanel.MessageType.Error);
			}
			else if (error == CITY_INVITE_INVALID_USER)
			{
				Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("error_city_invite_invalid"), InfoPanel.MessageType.Error);
			}
			else if(error == CITY_INVITE_OWN_MEMBER)
			{
				Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("error_city_invite_already_in_city"), InfoPanel.MessageType.Error);
			}
			return base.Execute();
		}
	}
}
