/*
 * Adds a newly installed module to the user. An optional resource entry is first applied to the
 * resource with the same uid. Then a new Module is built from the module data, given the tryPlace
 * flag and appended to the user's modules.
 */
using Bellanor;
using System.Collections.Generic;

namespace Bellanor	
{
	[NetworkEventMetaData()]
	internal class InstallModuleEvent : NetworkEvent
	{
		public InstallModuleEvent ()
		{
		}

		[NetworkEventAttributeAlias("module")]
		public Dictionary<string, object> module;

		[NetworkEventAttributeAlias("resource")]
		public Dictionary<string, object> resource;

		[NetworkEventAttributeAlias("tryPlace")]
		public bool tryPlace;

		public override NetworkEventExecuteResult Execute ()
		{
			// The resource part is optional; when present, its uid must match an existing
			// resource.
			if(resource != null)
			{
				Resource installedResource = Game.instance.user.FindResourceByUid(resource["uid"] as string);
				installedResource.UpdateFrom(resource);
			}

			Module newModule = new Module();
			newModule.UpdateFrom(module);
			newModule.tryPlace = tryPlace;

			Game.instance.user.Modules.Add(newModule);
			
			return base.Execute ();
		}
	}
}
