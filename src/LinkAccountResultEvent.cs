/*
 * Stores the four linked account ids from the server reply on the user, then returns the base
 * result.
 */
using UnityEngine;
using Bellanor;

namespace Bellanor
{
	[NetworkEventMetaData()]
	public class LinkAccountResultEvent : NetworkEvent
	{
		public LinkAccountResultEvent ()
		{
		}

		[NetworkEventAttributeAlias("error")]
		public string error;

		[NetworkEventAttributeAlias("result")]
		public string result;

		[NetworkEventAttributeAlias("facebookId")]
		public string facebookId;
		
		[NetworkEventAttributeAlias("deviceId")]
		public string deviceId;
		
		[NetworkEventAttributeAlias("gamecenterId")]
		public string gamecenterId;
		
		[NetworkEventAttributeAlias("googleplayId")]
		public string googleplayId;

		public override NetworkEventExecuteResult Execute ()
		{
			// Each id is assigned whatever arrived, null included, and the error and result fields
			// do not gate the assignment.
			Game.instance.user.FacebookId = facebookId;
			Game.instance.user.DeviceId = deviceId;
			Game.instance.user.GameCenterId = gamecenterId;
			Game.instance.user.GooglePlayId = googleplayId;

			return base.Execute ();
		}
	}
}
