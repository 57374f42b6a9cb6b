/*
 * Declares type and pop fields under those aliases and executes with the base NetworkEvent
 * behaviour, adding no logic.
 */
using Bellanor;

namespace Bellanor
{
    [NetworkEventMetaData()]
    public class ChatChannelEvent : NetworkEvent
	{
		[NetworkEventAttributeAlias("type")]
		public long type = 0;

		[NetworkEventAttributeAlias("pop")]
		public long pop = 0;

		public ChatChannelEvent() { }

        public override NetworkEventExecuteResult Execute()
        {
			return base.Execute();
        }
    }
}
