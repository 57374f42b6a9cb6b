using System.Collections.Generic;
using System.Reflection;

namespace Bellanor
{    
    public class NetworkEvent : INetworkEvent
    {
        private Dictionary<string, object> _data;

        public NetworkEvent()
        {
        }

        public Dictionary<string, object> data
        {
            get { return _data; }
            set
            {
                // Only keys that have an alias on this event type are applied; unknown keys are
                // skipped silently.
                NetworkEventMetaData metaData = this.GetMetaData();
                Dictionary<string, MemberInfo> memberInfos = metaData.memberInfos;

                foreach (KeyValuePair<string, object> kvp in value)
                {
                    MemberInfo memberInfo;
                    if (!memberInfos.TryGetValue(kvp.Key, out memberInfo))
                    {
                        continue;
                    }

                    // Using C#'s reflection, assign the field from its name string which get converted into the actual object type
                    // This relies on the definitions in the network protocol matching the C# class's fields
                    FieldInfo fieldInfo = this.GetType().GetField(memberInfo.Name);
                    // The raw value is set with no conversion, so the wire type must match the
                    // field type exactly or SetValue throws.
                    fieldInfo.SetValue(this, kvp.Value);
                }

                // The dictionary is stored only after every field assignment has succeeded.
                _data = value;
            }
        }

        virtual public NetworkEventExecuteResult Execute()
        {
            // The base event finishes at once; subclasses return Continue to be run again.
            return NetworkEventExecuteResult.Stop;
        }

        public NetworkEventMetaData GetMetaData()
        {
            return NetworkEventMetaData.GetData(this.GetType());
        }
    }
}
