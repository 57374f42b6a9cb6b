/*
 * Copies the Facebook, device, Game Center and Google Play ids from an unlink result onto the
 * user. All four are written on every call, so the message sets the user's full set of linked ids
 * instead of removing just one.
 */
using UnityEngine;

namespace Bellanor
{
	[Bellanor.NetworkEventMetaData()]
	public class UnLinkAccountResultEvent : NetworkEvent
	{
		[Bellanor.NetworkEventAttributeAlias("error")]
		public string error;

		[Bellanor.NetworkEventAttributeAlias("result")]
		public string result;

		[Bellanor.NetworkEventAttributeAlias("facebookId")]
		public string facebookId;
		
		[Bellanor.NetworkEventAttributeAlias("deviceId")]
		public string deviceId;

		[Bellanor.NetworkEventAttributeAlias("gamecenterId")]
		public string gamecenterId;

		[Bellanor.NetworkEventAttributeAlias("googleplayId")]
		public string googleplayId;

		public UnLinkAccountResultEvent()
		{
		}
		public override NetworkEventExecuteResult Execute()
		{
			Game.instance.user.FacebookId = this.facebookId; 
			Game.instance.user.DeviceId = this.deviceId;
			Game.instance.user.GameCenterId = this.gamecenterId;
			Game.instance.user.GooglePlayId = this.googleplayId;

			return base.Execute();
		}
	}
}
