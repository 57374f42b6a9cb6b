/*
 * Updates the existing resource whose uid is in the message data from that same data, then returns
 * the base result.
 */
using Bellanor;

namespace Bellanor
{
	[NetworkEventMetaData()]
	public class ResourceChangeEvent : NetworkEvent
	{
		public ResourceChangeEvent ()
		{
		}

		public override NetworkEventExecuteResult Execute ()
		{
			Resource r = Game.instance.user.FindResourceByUid(data["uid"] as string);
			r.UpdateFrom(data);

			return base.Execute ();
		}
	}
}
