/*
 * Applies a module move from the server to the module with the same id. A reply carrying an error
 * is logged and asserted instead, leaving the module untouched.
 */
using Bellanor;
using System.Collections.Generic;
using UnityEngine;

namespace Bellanor	
{
	[NetworkEventMetaData()]
	internal class MoveModuleEvent : NetworkEvent
	{
		public MoveModuleEvent ()
		{
		}
		
		[NetworkEventAttributeAlias("module")]
		public Dictionary<string, object> module;
		
		public override NetworkEventExecuteResult Execute ()
		{
			// An error reply returns here, before any lookup by id.
			if(module.ContainsKey("error"))
			{
				UnityEngine.Debug.LogError( module["error"]);
				Debug.Assert(false);
				return base.Execute ();
			}
		
			Module updateModule = Game.instance.user.FindModuleById(module["id"] as string);
			updateModule.UpdateFrom(module);
			
			return base.Execute ();
		}
	}
}
