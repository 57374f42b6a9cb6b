using System;
using System.Collections;
using System.Collections.Generic;

namespace Bellanor
{
	/// <summary>
	/// JSON text for the wire and for logs, on top of MiniJSON. Construct("k1", v1, "k2", v2, ...)
	/// gives {"k1":v1,"k2":v2,...} with the keys in call order.
	/// </summary>
	public static class Json
	{
		/// <summary>
		/// Alternating keys and values; a trailing key without a value is dropped. Values that are
		/// not JSON (a Machine, a State...) are written as their ToString() text.
		/// </summary>
		public static string Construct(params object[] keyValues)
		{
			var dict = new Dictionary<string, object>();
			for (int i = 0; i + 1 < keyValues.Length; i += 2)
			{
				dict[Convert.ToString(keyValues[i])] = Plain(keyValues[i + 1]);
			}
			return MiniJSON.Json.Serialize(dict);
		}

		public static string Serialize(object obj)
		{
			return MiniJSON.Json.Serialize(Plain(obj));
		}

		/// <summary>
		/// Objects come back as Dictionary&lt;string, object&gt;, arrays as List&lt;object&gt;, numbers as
		/// long or double; null for text that is not JSON.
		/// </summary>
		public static object Deserialize(string json)
		{
			return MiniJSON.Json.Deserialize(json);
		}

		static object Plain(object value)
		{
			if (value == null || value is string || value is bool || value is char)
				return value;
			if (value is Enum)
				return value.ToString();
			if (value.GetType().IsPrimitive || value is decimal)
				return value;
			// A model field (Field<T>, FieldTime...) goes on the wire as its value.
			var field = value as Field;
			if (field != null)
				return Plain(field.GetValue());
			var dict = value as IDictionary;
			if (dict != null)
			{
				var result = new Dictionary<string, object>();
				foreach (DictionaryEntry e in dict)
					result[Convert.ToString(e.Key)] = Plain(e.Value);
				return result;
			}
			var list = value as IEnumerable;
			if (list != null)
			{
				var result = new List<object>();
				foreach (var e in list)
					result.Add(Plain(e));
				return result;
			}
			return value.ToString();
		}
	}
}
