/*
 * Applies the whole message data to the user's shopkeeper and returns the base result.
 */
using Bellanor;

namespace Bellanor
{
	[NetworkEventMetaData()]
	internal class ShopkeeperUpdateEvent : NetworkEvent
	{
		public ShopkeeperUpdateEvent ()
		{
		}

		public override NetworkEventExecuteResult Execute ()
		{
			Game.instance.user.Shopkeeper.UpdateFrom(data);
			return base.Execute ();
		}
	}
}
