/*
 * Deserialize parses the text with MiniJSON, then ConvertTo walks the parsed tree against the
 * target type, recursing into elements, values and members. Serialize runs the opposite way:
 * ToPlain reduces the object to dictionaries, lists and primitives before MiniJSON writes it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace Bellanor
{
	/// <summary>
	/// Maps JSON (read and written by MiniJSON) onto typed objects: object keys onto public
	/// fields and properties of the same name, arrays onto lists and arrays, strings or numbers
	/// onto enums, numbers onto any numeric type. Keys with no member are ignored; members with
	/// no key keep their initial value.
	/// </summary>
	public static class JsonSerializer
	{
		public static T Deserialize<T>(string json)
		{
			return (T)ConvertTo(MiniJSON.Json.Deserialize(json), typeof(T));
		}

		public static string Serialize(object obj)
		{
			return MiniJSON.Json.Serialize(ToPlain(obj));
		}

		const BindingFlags Members = BindingFlags.Public | BindingFlags.Instance;

		static object ConvertTo(object value, Type type)
		{
			// A JSON null becomes the default of a value type, so null into an int member gives 0.
			if (value == null)
				return type.IsValueType ? Activator.CreateInstance(type) : null;
			if (type == typeof(object))
				return value;

			// A Nullable<T> target converts as T; the boxed T is then stored into the nullable
			// member.
			var underlying = Nullable.GetUnderlyingType(type);
			if (underlying != null)
				type = underlying;

			if (type.IsEnum)
			{
				var s = value as string;
				// Enum strings match names ignoring case, so "red" matches Red; a number gives the
				// enum value with that number.
				return s != null ? Enum.Parse(type, s, true) : Enum.ToObject(type, Convert.ToInt64(value, CultureInfo.InvariantCulture));
			}
			if (type == typeof(string))
				return Convert.ToString(value, CultureInfo.InvariantCulture);
			// MiniJSON numbers arrive as long or double; ChangeType narrows them, so 3.0 becomes
			// int 3.
			if (type.IsPrimitive || type == typeof(decimal))
				return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
			// Parsed lists and dictionaries are left out here so they are rebuilt with converted
			// elements even when the parsed object already fits the type.
			if (type.IsInstanceOfType(value) && !(value is IList) && !(value is IDictionary))
				return value;

			var list = value as IList;
			if (list != null)
			{
				if (type.IsArray)
				{
					var elementType = type.GetElementType();
					var array = Array.CreateInstance(elementType, list.Count);
					for (int i = 0; i < list.Count; i++)
						array.SetValue(ConvertTo(list[i], elementType), i);
					return array;
				}
				// A non-array list target needs a public parameterless constructor; elements take
				// its first generic argument, or object when it is not generic.
				var target = (IList)Activator.CreateInstance(type);
				var itemType = type.IsGenericType ? type.GetGenericArguments()[0] : typeof(object);
				foreach (var item in list)
					target.Add(ConvertTo(item, itemType));
				return target;
			}

			var dict = value as IDictionary<string, object>;
			if (dict == null)
				throw new FormatException(string.Format("JSON value {0} can't become a {1}", value, type.Name));

			if (typeof(IDictionary).IsAssignableFrom(type))
			{
				var target = (IDictionary)Activator.CreateInstance(type);
				// Keys stay strings; values convert to the second generic argument.
				var valueType = type.IsGenericType ? type.GetGenericArguments()[1] : typeof(object);
				foreach (var kvp in dict)
					target[kvp.Key] = ConvertTo(kvp.Value, valueType);
				return target;
			}

			// Passing true allows a non-public parameterless constructor.
			var obj = Activator.CreateInstance(type, true);
			foreach (var kvp in dict)
			{
				// A field of that exact name wins over a property, and readonly fields are
				// skipped.
				var field = type.GetField(kvp.Key, Members);
				if (field != null && !field.IsInitOnly)
				{
					field.SetValue(obj, ConvertTo(kvp.Value, field.FieldType));
					continue;
				}
				var property = type.GetProperty(kvp.Key, Members);
				if (property != null && property.CanWrite && property.GetIndexParameters().Length == 0)
					property.SetValue(obj, ConvertTo(kvp.Value, property.PropertyType));
			}
			return obj;
		}

		static object ToPlain(object value)
		{
			if (value == null || value is string || value is bool)
				return value;
			if (value is Enum)
				return value.ToString();
			if (value.GetType().IsPrimitive || value is decimal)
				return value;
			var dict = value as IDictionary;
			if (dict != null)
			{
				var result = new Dictionary<string, object>();
				foreach (DictionaryEntry e in dict)
					result[Convert.ToString(e.Key, CultureInfo.InvariantCulture)] = ToPlain(e.Value);
				return result;
			}
			var list = value as IEnumerable;
			if (list != null)
			{
				var result = new List<object>();
				foreach (var e in list)
					result.Add(ToPlain(e));
				return result;
			}
			// Any other object becomes a dictionary of its public instance fields, then its
			// readable non-indexed properties; a property named like a field overwrites that
			// entry.
			var fields = new Dictionary<string, object>();
			foreach (var field in value.GetType().GetFields(Members))
				fields[field.Name] = ToPlain(field.GetValue(value));
			foreach (var property in value.GetType().GetProperties(Members))
			{
				if (property.CanRead && property.GetIndexParameters().Length == 0)
					fields[property.Name] = ToPlain(property.GetValue(value));
			}
			return fields;
		}
	}
}
