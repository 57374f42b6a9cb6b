/*
 * Reflection helpers. They read a single custom attribute from a type or member, classify types as
 * enumerable, create instances through parameterless constructors, and filter the types of the
 * executing assembly.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using System.Reflection;

namespace Bellanor {

    public static class Reflection {

        public static T GetClassAttribute<T>(Type type) where T : System.Attribute {
            T[] attributes = type.GetCustomAttributes(typeof(T), true) as T[];
            // The attribute is returned only when exactly one is found; none, or several, give
            // null. The class lookup includes inherited attributes, and the member lookup does
            // not.
            return attributes.Length == 1 ? attributes[0] : null;
        }

        public static T GetMemberAttribute<T>(MemberInfo memberInfo) where T : System.Attribute {
            T[] attributes = memberInfo.GetCustomAttributes(typeof(T), false) as T[];
            return attributes.Length == 1 ? attributes[0] : null;
        }

        public static bool IsGenericEnumerable(Type type) {
            // A generic type qualifies when any of its interfaces is named "IEnumerable", which
            // includes the non-generic System.Collections.IEnumerable. A generic collection such
            // as List<int> therefore counts.
            return type.IsGenericType && type.GetInterfaces().Any(ti => ti == typeof(IEnumerable<>) || ti.Name == "IEnumerable");
        }

        public static bool IsEnumerable(Type type) {
            return IsGenericEnumerable(type) || type.IsArray;
        }

        public static bool HasDefaultConstructor(this Type t) {
            // Value types always count, because they can be created without a declared
            // constructor.
            return t.IsValueType || t.GetConstructor(Type.EmptyTypes) != null;
        }

        public static object CreateInstance(this Type t) {
            // string has no parameterless constructor, so it gets string.Empty instead.
            if (t == typeof(string)) {
                return string.Empty;
            } else if (t.HasDefaultConstructor()) {
                return Activator.CreateInstance(t);
            }
            // Any other type without one is reported through Debug.Assert, and null is returned.
            Debug.Assert("Type don't have constructor: {0}", t.FullName);
            return null;
        }

		public static IEnumerable<Type> GetTypes(Func<Type, bool> condition) {
			Assembly asm = Assembly.GetExecutingAssembly();
			// The method is an iterator, so the assembly is read and condition is evaluated only
			// as the caller enumerates.
			foreach(var type in asm.GetTypes()) {
				if (condition(type)) {
					yield return type;
				}
			}
		}

        public static bool IsInterfaceOf(this Type t, Type i) {
            // True when t can be assigned to i, including when t is i itself.
            return i.IsAssignableFrom(t);
        }
    }
}
