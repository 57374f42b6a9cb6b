using System;
using System.Collections.Generic;
using System.Reflection;

namespace Bellanor
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public class NetworkEventMetaData : Attribute
    {
        private Dictionary<string, MemberInfo> _memberInfos;

        public NetworkEventMetaData()
        {
        }

        public Dictionary<string, MemberInfo> memberInfos
        {
            get { return _memberInfos; }
        }

        /// <summary>
        /// Member maps are filled lazily on the first call. This relies on the attribute instance
        /// that GetClassAttribute returns being the same one each time; otherwise the map is
        /// rebuilt on every call.
        /// </summary>
        public static NetworkEventMetaData GetData(Type type)
        {
            NetworkEventMetaData metaData = Reflection.GetClassAttribute<NetworkEventMetaData>(type);

            // Types without the class attribute give null, and callers then fail on memberInfos.
            if (metaData != null && metaData._memberInfos == null)
            {
                metaData._memberInfos = new Dictionary<string, MemberInfo>();

                // Gather dynamically maps a network event's class fields to the network protocol attribute names. 
                // This is used to dynamically populate the fields. This is known as reflection, and 
                // it is different for each language, but C# supports it very well. The NetworkEventAttributeAlias
                // gives us a way to get class field names without using little strings we don't want.

                MemberInfo[] members = type.GetMembers(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                foreach (MemberInfo memberInfo in members)
                {
                    // Gather the class field names for this network events that have an attribute consisting of the network protocol name
                    // e.g.: [NetworkEventAttributeAlias("Cost")]
                    NetworkEventAttributeAlias networkEventAttributeAlias = Reflection.GetMemberAttribute<NetworkEventAttributeAlias>(memberInfo);

                    if (networkEventAttributeAlias != null)
                    {
                        // Two members with the same alias make Add throw.
                        metaData._memberInfos.Add(networkEventAttributeAlias.Name, memberInfo);
                    }
                }
            }

            return metaData;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class NetworkEventAttributeAlias : Attribute
    {
        private string _Name;

        public NetworkEventAttributeAlias(string name)
        {
            _Name = name;
        }

        public string Name
        {
            get { return _Name; }
        }
    }

    /// <summary>
    /// Assign an alternative name to a NetworkEvent for use as a command or event.
    /// The alias must be unique.
    /// If no alias is defined the command/event will be the same as the class name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkEventName : Attribute
    {
        private string _Name;

        public NetworkEventName(string name)
        {
            _Name = name;
        }

        public string Name
        {
            get { return _Name; }
        }
    }


}
