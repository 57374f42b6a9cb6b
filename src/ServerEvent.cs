/*
 * Shows server notices on the info panel: a shutdown warning with the minutes remaining, a
 * maintenance-now error, or a new client version error. Any other type shows nothing.
 */
using UnityEngine;
using Bellanor;

namespace Bellanor
{
	[NetworkEventMetaData()]
	public class ServerEvent : NetworkEvent
	{
		public const string TYPE_SHUTDOWN = "shutdown";
		public const string TYPE_NEW_CLIENT_VERSION = "new_version";

		public ServerEvent ()
		{
		}
		
		[NetworkEventAttributeAlias("type")]
		public string type;
		
		[NetworkEventAttributeAlias("time")]
		public long time; //min
		
		public override NetworkEventExecuteResult Execute ()
		{
			if(type == TYPE_SHUTDOWN)
			{
				// A time of 0 means maintenance now and is shown as an error. Any other value
				// fills the countdown text as info; for example, 5 appears in the minutes message.
				if(time != 0)
				{
					Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("server_maintenance_in_x_min").Fmt(time), InfoPanel.MessageType.Info);
				}
				else
				{
					Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("server_maintenance_now"), InfoPanel.MessageType.Error);
				}
			}
			else if(type == TYPE_NEW_CLIENT_VERSION)
			{
				Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("new_version_available"), InfoPanel.MessageType.Error);
			}
			return base.Execute ();
		}
	}
}
