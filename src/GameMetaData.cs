using System;
using System.Collections.Generic;
using System.Reflection;

namespace Bellanor
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public class NetworkObjectMetaData : Attribute
    {
        private Dictionary<string, MemberInfo> _memberInfos;

        public NetworkObjectMetaData()
        {
        }

        public Dictionary<string, MemberInfo> memberInfos
        {
            get { return _memberInfos; }
        }

        public static NetworkObjectMetaData GetData(Type type)
        {
            NetworkObjectMetaData metaData = Reflection.GetClassAttribute<NetworkObjectMetaData>(type);

            if (metaData != null && metaData._memberInfos == null)
            {
                metaData._memberInfos = new Dictionary<string, MemberInfo>();

                // Gather dynamically maps a network event's class fields to the network protocol attribute names. 
                // This is used to dynamically populate the fields. This is known as reflection, and 
                // it is different for each language, but C# supports it very well. The NetworkObjectAttributeAlias
                // gives us a way to get class field names without using little strings we don't want.

                MemberInfo[] members = type.GetMembers(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                foreach (MemberInfo memberInfo in members)
                {
                    // Gather the class field names for this network events that have an attribute consisting of the network protocol name
                    // e.g.: [NetworkObjectAttributeAlias("Cost")]
                    NetworkObjectAttributeAlias networkEventAttributeAlias = Reflection.GetMemberAttribute<NetworkObjectAttributeAlias>(memberInfo);

                    if (networkEventAttributeAlias != null)
                    {
                        metaData._memberInfos.Add(networkEventAttributeAlias.Name, memberInfo);
                    }
                }
            }

            return metaData;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class NetworkObjectAttributeAlias : Attribute
    {
        private string _Name;

        public NetworkObjectAttributeAlias(string name)
        {
            _Name = name;
        }

        public string Name
        {
            get { return _Name; }
        }
    }
}
