// Stand-in game server: JSON as the client reads it (MiniJSON): integers as long, fractions as double.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace GameServer
{
	/// <summary>
	/// Plain JSON: Parse gives Dictionary&lt;string, object&gt;, List&lt;object&gt;, string, long (integers),
	/// double (numbers with a fraction or exponent), bool or null. Write keeps integers integral and
	/// always writes a double with a fraction ("1.0"), so the client reads it back as a double.
	/// </summary>
	public static class Json
	{
		public static string Write(object value)
		{
			var sb = new StringBuilder();
			Write(sb, value);
			return sb.ToString();
		}

		static void Write(StringBuilder sb, object value)
		{
			switch (value)
			{
				case null: sb.Append("null"); break;
				case string s: WriteString(sb, s); break;
				case bool b: sb.Append(b ? "true" : "false"); break;
				case float f: WriteDouble(sb, f); break;
				case double d: WriteDouble(sb, d); break;
				case sbyte or byte or short or ushort or int or uint or long or ulong:
					sb.Append(((IFormattable)value).ToString(null, CultureInfo.InvariantCulture));
					break;
				case IDictionary dict:
					sb.Append('{');
					bool first = true;
					foreach (DictionaryEntry e in dict)
					{
						if (!first) sb.Append(',');
						first = false;
						WriteString(sb, e.Key.ToString());
						sb.Append(':');
						Write(sb, e.Value);
					}
					sb.Append('}');
					break;
				case IEnumerable list:
					sb.Append('[');
					bool firstItem = true;
					foreach (object item in list)
					{
						if (!firstItem) sb.Append(',');
						firstItem = false;
						Write(sb, item);
					}
					sb.Append(']');
					break;
				default: WriteString(sb, value.ToString()); break;
			}
		}

		static void WriteDouble(StringBuilder sb, double d)
		{
			if (double.IsNaN(d) || double.IsInfinity(d)) { sb.Append("null"); return; }
			string text = d.ToString("R", CultureInfo.InvariantCulture);
			sb.Append(text);
			if (text.IndexOf('.') < 0 && text.IndexOf('E') < 0) sb.Append(".0");
		}

		static void WriteString(StringBuilder sb, string s)
		{
			sb.Append('"');
			foreach (char c in s)
			{
				switch (c)
				{
					case '"': sb.Append("\\\""); break;
					case '\\': sb.Append("\\\\"); break;
					case '\n': sb.Append("\\n"); break;
					case '\r': sb.Append("\\r"); break;
					case '\t': sb.Append("\\t"); break;
					case '\b': sb.Append("\\b"); break;
					case '\f': sb.Append("\\f"); break;
					default:
						if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
						else sb.Append(c);
						break;
				}
			}
			sb.Append('"');
		}

		/// <summary>Throws FormatException on text that is not JSON.</summary>
		public static object Parse(string text)
		{
			var r = new Reader(text);
			object v = r.Value();
			r.White();
			if (r.pos != text.Length) throw new FormatException("trailing text at " + r.pos);
			return v;
		}

		class Reader
		{
			readonly string s;
			public int pos;
			public Reader(string s) { this.s = s; }

			public void White() { while (pos < s.Length && char.IsWhiteSpace(s[pos])) pos++; }

			char Next()
			{
				White();
				if (pos >= s.Length) throw new FormatException("unexpected end");
				return s[pos];
			}

			public object Value()
			{
				char c = Next();
				switch (c)
				{
					case '{':
						pos++;
						var dict = new Dictionary<string, object>();
						if (Next() == '}') { pos++; return dict; }
						while (true)
						{
							if (Next() != '"') throw new FormatException("key expected at " + pos);
							string key = String();
							if (Next() != ':') throw new FormatException("':' expected at " + pos);
							pos++;
							dict[key] = Value();
							char d = Next();
							pos++;
							if (d == '}') return dict;
							if (d != ',') throw new FormatException("',' expected at " + (pos - 1));
						}
					case '[':
						pos++;
						var list = new List<object>();
						if (Next() == ']') { pos++; return list; }
						while (true)
						{
							list.Add(Value());
							char d = Next();
							pos++;
							if (d == ']') return list;
							if (d != ',') throw new FormatException("',' expected at " + (pos - 1));
						}
					case '"': return String();
					case 't': Word("true"); return true;
					case 'f': Word("false"); return false;
					case 'n': Word("null"); return null;
					default: return Number();
				}
			}

			void Word(string w)
			{
				if (string.CompareOrdinal(s, pos, w, 0, w.Length) != 0) throw new FormatException(w + " expected at " + pos);
				pos += w.Length;
			}

			string String()
			{
				pos++;
				var sb = new StringBuilder();
				while (true)
				{
					if (pos >= s.Length) throw new FormatException("unterminated string");
					char c = s[pos++];
					if (c == '"') return sb.ToString();
					if (c != '\\') { sb.Append(c); continue; }
					char e = s[pos++];
					switch (e)
					{
						case 'n': sb.Append('\n'); break;
						case 'r': sb.Append('\r'); break;
						case 't': sb.Append('\t'); break;
						case 'b': sb.Append('\b'); break;
						case 'f': sb.Append('\f'); break;
						case 'u': sb.Append((char)Convert.ToInt32(s.Substring(pos, 4), 16)); pos += 4; break;
						default: sb.Append(e); break;
					}
				}
			}

			object Number()
			{
				int start = pos;
				bool floating = false;
				while (pos < s.Length)
				{
					char c = s[pos];
					if (c == '.' || c == 'e' || c == 'E') floating = true;
					else if (!(c == '-' || c == '+' || (c >= '0' && c <= '9'))) break;
					pos++;
				}
				string text = s.Substring(start, pos - start);
				if (!floating && long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long l)) return l;
				if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return d;
				throw new FormatException("bad value '" + text + "' at " + start);
			}
		}

		// Reading plain values out of parsed objects (records of the static data, command arguments).

		public static Dictionary<string, object> Obj(object o) { return o as Dictionary<string, object>; }

		public static List<object> Arr(object o) { return o as List<object>; }

		public static long Long(object o)
		{
			switch (o)
			{
				case null: return 0;
				case long l: return l;
				case double d: return (long)Math.Round(d);
				case bool b: return b ? 1 : 0;
				case string s: return long.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out long v) ? v : 0;
				default: return Convert.ToInt64(o, CultureInfo.InvariantCulture);
			}
		}

		public static double Double(object o)
		{
			switch (o)
			{
				case null: return 0;
				case string s: return double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out double v) ? v : 0;
				case bool b: return b ? 1 : 0;
				default: return Convert.ToDouble(o, CultureInfo.InvariantCulture);
			}
		}

		public static bool Bool(object o)
		{
			switch (o)
			{
				case null: return false;
				case bool b: return b;
				case string s: return s == "true" || s == "1";
				default: return Double(o) != 0;
			}
		}

		public static string Str(object o)
		{
			return o == null ? null : o as string ?? Convert.ToString(o, CultureInfo.InvariantCulture);
		}
	}
}
