/*
 * Merges the message data into the user's modifier dictionary in place: keys in data overwrite
 * existing ones and all other keys stay, then the change event fires.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Bellanor
{
	[Bellanor.NetworkEventMetaData()]
	public class UpdateModifierEvent : NetworkEvent
	{
		public UpdateModifierEvent()
		{
		}
		public override NetworkEventExecuteResult Execute()
		{
			// merge with existing.
			Dictionary<string, object> src = Game.instance.user.Modifier.value;
			foreach (var key in data.Keys) {
				src[key] = data[key];
			}
			Game.instance.user.Modifier.FireChangeEvent();
			
			return base.Execute();
		}
	}
}
