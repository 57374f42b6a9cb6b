/*
 * Registers a chat network event whose Execute only defers to the base NetworkEvent.
 */
using UnityEngine;

using Bellanor;

namespace Bellanor
{
    [NetworkEventMetaData()]
    public class ChatEvent : NetworkEvent
    {
        public ChatEvent() { }

        public override NetworkEventExecuteResult Execute()
        {
			return base.Execute();
        }
    }
}
