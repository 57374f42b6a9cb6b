/*
 * Replaces the user's whole modifier dictionary with the message data, then fires the change event
 * explicitly.
 */
using UnityEngine;

namespace Bellanor
{
	[Bellanor.NetworkEventMetaData()]
	public class UpdateFullModifierEvent : NetworkEvent
	{
		public UpdateFullModifierEvent()
		{
		}
		public override NetworkEventExecuteResult Execute()
		{
			// update.
			Game.instance.user.Modifier.value = data;
			Game.instance.user.Modifier.FireChangeEvent();
			
			return base.Execute();
		}
	}
}
