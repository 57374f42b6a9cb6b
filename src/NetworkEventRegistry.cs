/*
 * Gives each concrete INetworkEvent type a registry entry holding a protocol name and a sequential
 * index, found either by name or by type. RegisterEvents scans the types through
 * Reflection.GetTypes and registers each one in turn. The index follows registration order and
 * serves as the dispatcher's list slot. CreateEvent turns an incoming event name into a new
 * instance of the matching type.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Bellanor
{
    public class NetworkEventRegistry
    {
        /// <summary>
        /// These three static tables are filled together by Register and describe the same set of
        /// entries.
        /// </summary>
        static Dictionary<string, NetworkEventRegistry> _nameToRegistry = new Dictionary<string, NetworkEventRegistry>();
        static List<NetworkEventRegistry> _registries = new List<NetworkEventRegistry>();
        static Dictionary<Type, NetworkEventRegistry> _typeToRegistry = new Dictionary<Type, NetworkEventRegistry>();
        private string _name;
        private Type _type;
        private int _index;

        internal NetworkEventRegistry(string name, Type type, int index)
        {
            _name = name;
            _type = type;
            _index = index;
        }
        public string name
        {
            get { return _name; }
        }
        public Type type
        {
            get { return _type; }
        }

        public int index
        {
            get { return _index; }
        }

        public static ICollection<NetworkEventRegistry> registries
        {
            get { return _registries; }
        }

        public static void RegisterEvents()
        {
            // Abstract types are excluded because CreateEvent must be able to instantiate every
            // registered type.
            foreach (var type in Reflection.GetTypes((Type type) => { return !type.IsAbstract && typeof(INetworkEvent).IsAssignableFrom(type); }))
            {
                Register(type);
            }

        }

        private static void Register(Type type)
        {
            // Use the name given by the NetworkEventName attribute, otherwise the class name
            // e.g.: [NetworkEventName("Game ‑ AR")]
            NetworkEventName nameAttribute = Reflection.GetClassAttribute<NetworkEventName>(type);
            String name;
            if (nameAttribute != null)
            {
                name = nameAttribute.Name;
            }
            else
            {
                name = type.Name;
            }
            // The index equals the entry's position in _registries; for example, the third type
            // registered gets index 2.
            NetworkEventRegistry registry = new NetworkEventRegistry(name, type, _registries.Count);
            _registries.Add(registry);
            // Dictionary.Add throws on a duplicate key. Two events sharing a NetworkEventName
            // alias, or a second registration pass, raise an exception here.
            _nameToRegistry.Add(name, registry);
            _typeToRegistry.Add(type, registry);
        }


        public static NetworkEventRegistry GetRegistry(String name)
        {
            NetworkEventRegistry registry = null;
            // An unknown name yields null rather than throwing, and CreateEvent passes that null
            // on.
            _nameToRegistry.TryGetValue(name, out registry);
            return registry;
        }
        public static NetworkEventRegistry GetRegistry<T>()
        {
            return GetRegistry(typeof(T));
        }
        public static NetworkEventRegistry GetRegistry(Type type)
        {
            NetworkEventRegistry registry = null;
            _typeToRegistry.TryGetValue(type, out registry);
            return registry;
        }

        public static INetworkEvent CreateEvent(String name)
        {
            NetworkEventRegistry registry = GetRegistry(name);

            if (registry == null)
            {
                return null;
            }

            // Needs a public parameterless constructor on the registered type.
            return Activator.CreateInstance(registry.type) as INetworkEvent;
        }
    }
}
