/*
 * Holds the error and result strings of a link info reply and keeps the inherited Execute.
 */
using UnityEngine;
using Bellanor;

namespace Bellanor
{
	[NetworkEventMetaData()]
	public class GetLinkInfoResultEvent : NetworkEvent
	{
		public GetLinkInfoResultEvent ()
		{
		}
		
		[NetworkEventAttributeAlias("error")]
		public string error;
		
		[NetworkEventAttributeAlias("result")]
		public string result;
	}
}
