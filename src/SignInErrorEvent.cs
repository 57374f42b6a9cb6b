/*
 * Holds the reason and estimated time of a sign-in error reply and keeps the inherited Execute.
 */
using UnityEngine;
using Bellanor;

namespace Bellanor
{
	[NetworkEventMetaData()]
	public class SignInErrorEvent : NetworkEvent
	{
		public SignInErrorEvent ()
		{
		}

		[NetworkEventAttributeAlias("reason")]
		public string reason;

		[NetworkEventAttributeAlias("estimateTime")]
		public long estimateTime;
	}
}
