/*
 * Passes the members list from the message to the current city's members through UpdateFrom, then
 * returns the base result.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Bellanor
{
	[Bellanor.NetworkEventMetaData()]
	public class UpdateCityMembersEvent : NetworkEvent
	{
		[Bellanor.NetworkEventAttributeAlias("members")]
		public List<object> members;

		public UpdateCityMembersEvent()
		{
		}
		public override NetworkEventExecuteResult Execute()
		{
			Game.instance.user.City.members.UpdateFrom(members);

			return base.Execute();
		}
	}
}
