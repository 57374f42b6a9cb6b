/*
 * Holds one employee entry's network-mapped fields (index, worker uid, locked state, end times)
 * and resolves the matching Worker from the current shop user afresh on every read, without
 * caching.
 */
using UnityEngine;

namespace Bellanor
{
	[NetworkObjectMetaData]
	public class Employee : NetworkObject
	{
		[NetworkObjectAttributeAlias("index")]
		public long Index;

		[NetworkObjectAttributeAlias("uid")]
		public Field<string> Uid;

		[NetworkObjectAttributeAlias("locked")]
		public Field<bool> Locked;

		[NetworkObjectAttributeAlias("endsAt")]
		public Field<long> EndsAt;

		[NetworkObjectAttributeAlias("secondsEndIn")]
		public FieldTime LocalEndsAt;

		public Worker Worker
		{
			get
			{
				return Game.instance.currentShopUser.FindWorkerByUid(Uid.value);
			}
		}
	}
}
