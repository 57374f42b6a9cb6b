/*
 * Copies a city member's profile data from the server onto the matching member of the user's city.
 * This covers achievement stats, shopkeeper data, and the sign-in and sign-out strings.
 */
using UnityEngine;
using Bellanor;
using System.Linq;
using System.Collections.Generic;
using BellaNor.Shared.Common.Utils;

namespace Bellanor
{
	[NetworkEventMetaData()]
	public class GetUserInfoEvent : NetworkEvent
	{
		public GetUserInfoEvent ()
		{
		}
		
		[NetworkEventAttributeAlias("_id")]
		public string id;

		[NetworkEventAttributeAlias("signin")]
		public string signin;

		[NetworkEventAttributeAlias("signout")]
		public string signout;

		[NetworkEventAttributeAlias("achStats")]
		public Dictionary<string, object> achievementStats;

		[NetworkEventAttributeAlias("shopkeeper")]
		public Dictionary<string, object> shopkeeper;

		public override NetworkEventExecuteResult Execute ()
		{

			// When no member matches, every member is left unchanged; SingleOrDefault throws if
			// more than one member has the same id.
			CityMember member = Game.instance.user.City.members.SingleOrDefault(x => x.id == id);
			if(member != null)
			{
				member.achievementStats.UpdateFrom(achievementStats);
				member.shopkeeper.UpdateFrom(shopkeeper);
				member.signin = signin;
				member.signout = signout;
			}
			
			// Returns Stop rather than the base result.
			return NetworkEventExecuteResult.Stop;			
		}
	}
}
