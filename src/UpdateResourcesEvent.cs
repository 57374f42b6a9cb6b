/*
 * Updates resource bins: each data key is a module id, and the bin with that same id in the
 * module's resource is updated from the entry's dictionary.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

namespace Bellanor
{
	[Bellanor.NetworkEventMetaData()]
	public class UpdateResourcesEvent : NetworkEvent
	{
		public UpdateResourcesEvent()
		{
		}
		
		public override NetworkEventExecuteResult Execute()
		{
			foreach (var kvp in data)
			{
				var module = Game.instance.user.FindModuleById(kvp.Key);
				if (module != null)
				{
					var r = Game.instance.user.FindResourceByUid(module.Data.resource);
					if (r != null)
					{
						// SingleOrDefault throws if more than one bin has this id; a missing
						// module, resource or bin just skips the entry.
						var bin = r.Bins.SingleOrDefault(x => (x.Id == kvp.Key));
						if (bin != null)
						{
							bin.UpdateFrom(kvp.Value as Dictionary<string, object>);
						}
					}
				}
			}

			return base.Execute();
		}
	}
}
