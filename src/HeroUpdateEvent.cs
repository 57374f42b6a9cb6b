/*
 * Applies a hero update from the server to the customer with the given uid. Equipment slots sent
 * as empty dictionaries are cleared, and the previous level and xp are kept. Then the whole
 * message is applied through UpdateFrom.
 */
using UnityEngine;
using Bellanor;
using System.Collections.Generic;

namespace Bellanor
{
	[NetworkEventMetaData()]
	public class HeroUpdateEvent : NetworkEvent
	{
		public HeroUpdateEvent ()
		{
		}
		[NetworkEventAttributeAlias("uid")]
		public string uid;
		
		public override NetworkEventExecuteResult Execute ()
		{
			// Every step below uses this customer, so the uid must name a customer the user
			// already has.
			Customer upgradedCustomer = Game.instance.user.FindCustomerByUid(uid);
			
			// An empty slot dictionary means the item was removed, so the slot is cleared. Every
			// empty slot in the message is cleared.
			if (data.ContainsKey("wp") && (data["wp"] as Dictionary<string, object>).Count == 0)
			{
				upgradedCustomer.Weapon.uid.value = null;
				upgradedCustomer.Weapon.quality.value = 0;
				upgradedCustomer.Weapon.broken.value = false;
			}
			if (data.ContainsKey("bd") && (data["bd"] as Dictionary<string, object>).Count == 0)
			{
				upgradedCustomer.BodyArmor.uid.value = null;
				upgradedCustomer.BodyArmor.quality.value = 0;
				upgradedCustomer.BodyArmor.broken.value = false;
			}
			if (data.ContainsKey("ht") && (data["ht"] as Dictionary<string, object>).Count == 0)
			{
				upgradedCustomer.HelmetArmor.uid.value = null;
				upgradedCustomer.HelmetArmor.quality.value = 0;
				upgradedCustomer.HelmetArmor.broken.value = false;

			}
			if (data.ContainsKey("gv") && (data["gv"] as Dictionary<string, object>).Count == 0)
			{
				upgradedCustomer.GloveArmor.uid.value = null;
				upgradedCustomer.GloveArmor.quality.value = 0;
				upgradedCustomer.GloveArmor.broken.value = false;
			}
			if (data.ContainsKey("bt") && (data["bt"] as Dictionary<string, object>).Count == 0)
			{
				upgradedCustomer.BootArmor.uid.value = null;
				upgradedCustomer.BootArmor.quality.value = 0;
				upgradedCustomer.BootArmor.broken.value = false;
			}
			if (data.ContainsKey("us") && (data["us"] as Dictionary<string, object>).Count == 0)
			{
				upgradedCustomer.Usable.uid.value = null;
				upgradedCustomer.Usable.quality.value = 0;
				upgradedCustomer.Usable.broken.value = false;
			}
			if (data.ContainsKey("jw") && (data["jw"] as Dictionary<string, object>).Count == 0)
			{
				upgradedCustomer.Jewel.uid.value = null;
				upgradedCustomer.Jewel.quality.value = 0;
				upgradedCustomer.Jewel.broken.value = false;
			}

			// The old level and xp are read before UpdateFrom, so they keep the values from before
			// this message. Example: a hero at level 4 receiving a level field gets oldLevel 4
			// before the new value is applied.
			if (data.ContainsKey("level"))
			{
				upgradedCustomer.oldLevel = upgradedCustomer.Level;
			}
			if (data.ContainsKey("xp"))
			{
				upgradedCustomer.oldXp = upgradedCustomer.Xp;
			}
			// An old value of zero is replaced by the current one. A customer with no earlier
			// snapshot therefore gets oldLevel equal to Level instead of 0, even when the message
			// has no level.
			if (upgradedCustomer.oldLevel == 0)
			{
				upgradedCustomer.oldLevel = upgradedCustomer.Level;
			}
			if (upgradedCustomer.oldXp == 0)
			{
				upgradedCustomer.oldXp = upgradedCustomer.Xp;
			}

			upgradedCustomer.UpdateFrom(data);

			return base.Execute ();
		}
	}
}
