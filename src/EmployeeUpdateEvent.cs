/*
 * Finds the employee at the message's index, updates it from the full message data and returns the
 * base result.
 */
using UnityEngine;
using Bellanor;

namespace Bellanor
{
	[NetworkEventMetaData()]
	public class EmployeeUpdateEvent : NetworkEvent
	{
		public EmployeeUpdateEvent ()
		{
		}
		
		[NetworkEventAttributeAlias("index")]
		public long index;
		
		public override NetworkEventExecuteResult Execute ()
		{
			Employee e = Game.instance.user.FindEmployeeByIndex(index);

			e.UpdateFrom(data);

			return base.Execute ();
		}
	}
}
