/*
 * Passes the message's invitations list to the user's invitations through UpdateFrom, then returns
 * the base result.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Bellanor
{
	[Bellanor.NetworkEventMetaData()]
	public class UpdateCityInvitationsEvent : NetworkEvent
	{
		[Bellanor.NetworkEventAttributeAlias("invitations")]
		public List<object> invitations;

		public UpdateCityInvitationsEvent()
		{
		}
		public override NetworkEventExecuteResult Execute()
		{
			Game.instance.user.invitations.UpdateFrom(invitations);
			return base.Execute();
		}
	}
}
