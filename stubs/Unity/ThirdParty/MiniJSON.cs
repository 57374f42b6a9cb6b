// Stand-in for MiniJSON (MiniJSON.Json): a small JSON reader and writer written for this project.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MiniJSON
{
	public static class Json
	{
		// Gives Dictionary<string, object>, List<object>, string, long (integers), double (numbers with a
		// fraction or an exponent), bool or null; null also for text that is not JSON.
		public static object Deserialize(string json)
		{
			if (json == null) return null;
			var reader = new Reader(json);
			try
			{
				var value = reader.ReadValue();
				reader.SkipWhite();
				// Text left after the first value makes the result null here, whereas MiniJSON's
				// own parser returns that first value and ignores the rest.
				return reader.AtEnd ? value : null;
			}
			catch (FormatException)
			{
				return null;
			}
		}

		// Writes dictionaries, lists, strings, bools, null, numbers (invariant culture, round-trippable) and
		// enums (as numbers); any other object is written as its ToString() in quotes.
		public static string Serialize(object obj)
		{
			var sb = new StringBuilder();
			Write(sb, obj);
			return sb.ToString();
		}

		static void Write(StringBuilder sb, object value)
		{
			switch (value)
			{
				case null:
					sb.Append("null");
					break;
				case string s:
					WriteString(sb, s);
					break;
				case bool b:
					sb.Append(b ? "true" : "false");
					break;
				// MiniJSON itself has no enum case: a boxed enum is not an int, so it writes the
				// enum's name in quotes, while this stub writes its number.
				case Enum e:
					sb.Append(Convert.ToInt64(e, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
					break;
				case IDictionary dict:
					sb.Append('{');
					bool firstEntry = true;
					foreach (DictionaryEntry entry in dict)
					{
						if (!firstEntry) sb.Append(',');
						firstEntry = false;
						WriteString(sb, entry.Key.ToString());
						sb.Append(':');
						Write(sb, entry.Value);
					}
					sb.Append('}');
					break;
				case IList list:
					sb.Append('[');
					for (int i = 0; i < list.Count; i++)
					{
						if (i > 0) sb.Append(',');
						Write(sb, list[i]);
					}
					sb.Append(']');
					break;
				case char c:
					WriteString(sb, c.ToString());
					break;
				case float f:
					WriteFloating(sb, f, f.ToString("R", CultureInfo.InvariantCulture));
					break;
				case double d:
					WriteFloating(sb, d, d.ToString("R", CultureInfo.InvariantCulture));
					break;
				case decimal m:
					sb.Append(m.ToString(CultureInfo.InvariantCulture));
					break;
				case sbyte or byte or short or ushort or int or uint or long or ulong:
					sb.Append(((IFormattable)value).ToString(null, CultureInfo.InvariantCulture));
					break;
				default:
					WriteString(sb, value.ToString());
					break;
			}
		}

		/// <summary>
		/// MiniJSON writes the "R" text even for NaN and infinity, so it gives "NaN" where this
		/// stub gives null.
		/// </summary>
		static void WriteFloating(StringBuilder sb, double value, string text)
		{
			// JSON has no NaN or infinity.
			sb.Append(double.IsNaN(value) || double.IsInfinity(value) ? "null" : text);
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
					case '\b': sb.Append("\\b"); break;
					case '\f': sb.Append("\\f"); break;
					case '\n': sb.Append("\\n"); break;
					case '\r': sb.Append("\\r"); break;
					case '\t': sb.Append("\\t"); break;
					default:
						if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
						else sb.Append(c);
						break;
				}
			}
			sb.Append('"');
		}

		sealed class Reader
		{
			readonly string _s;
			int _pos;

			public Reader(string s) { _s = s; }

			public bool AtEnd { get { return _pos >= _s.Length; } }

			public void SkipWhite()
			{
				while (_pos < _s.Length && char.IsWhiteSpace(_s[_pos])) _pos++;
			}

			char Peek()
			{
				SkipWhite();
				if (AtEnd) throw new FormatException("unexpected end of JSON");
				return _s[_pos];
			}

			void Expect(char c)
			{
				if (Peek() != c) throw new FormatException("expected '" + c + "' at " + _pos);
				_pos++;
			}

			public object ReadValue()
			{
				char c = Peek();
				switch (c)
				{
					case '{': return ReadObject();
					case '[': return ReadArray();
					case '"': return ReadString();
					case 't': ReadWord("true"); return true;
					case 'f': ReadWord("false"); return false;
					case 'n': ReadWord("null"); return null;
					default:
						if (c == '-' || (c >= '0' && c <= '9')) return ReadNumber();
						throw new FormatException("unexpected '" + c + "' at " + _pos);
				}
			}

			Dictionary<string, object> ReadObject()
			{
				var dict = new Dictionary<string, object>();
				Expect('{');
				if (Peek() == '}') { _pos++; return dict; }
				while (true)
				{
					if (Peek() != '"') throw new FormatException("expected a key at " + _pos);
					string key = ReadString();
					Expect(':');
					dict[key] = ReadValue();
					char c = Peek();
					_pos++;
					if (c == '}') return dict;
					if (c != ',') throw new FormatException("expected ',' or '}' at " + (_pos - 1));
				}
			}

			List<object> ReadArray()
			{
				var list = new List<object>();
				Expect('[');
				if (Peek() == ']') { _pos++; return list; }
				while (true)
				{
					list.Add(ReadValue());
					char c = Peek();
					_pos++;
					if (c == ']') return list;
					if (c != ',') throw new FormatException("expected ',' or ']' at " + (_pos - 1));
				}
			}

			string ReadString()
			{
				Expect('"');
				var sb = new StringBuilder();
				while (true)
				{
					if (AtEnd) throw new FormatException("unterminated string");
					char c = _s[_pos++];
					if (c == '"') return sb.ToString();
					if (c != '\\') { sb.Append(c); continue; }
					if (AtEnd) throw new FormatException("unterminated string");
					char e = _s[_pos++];
					switch (e)
					{
						case '"': sb.Append('"'); break;
						case '\\': sb.Append('\\'); break;
						case '/': sb.Append('/'); break;
						case 'b': sb.Append('\b'); break;
						case 'f': sb.Append('\f'); break;
						case 'n': sb.Append('\n'); break;
						case 'r': sb.Append('\r'); break;
						case 't': sb.Append('\t'); break;
						case 'u':
							int code;
							if (_pos + 4 > _s.Length || !int.TryParse(_s.AsSpan(_pos, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
								throw new FormatException("bad \\u escape at " + _pos);
							sb.Append((char)code);
							_pos += 4;
							break;
						default: throw new FormatException("bad escape at " + _pos);
					}
				}
			}

			void ReadWord(string word)
			{
				if (string.CompareOrdinal(_s, _pos, word, 0, word.Length) != 0) throw new FormatException("expected " + word + " at " + _pos);
				_pos += word.Length;
			}

			object ReadNumber()
			{
				int start = _pos;
				bool floating = false;
				while (_pos < _s.Length)
				{
					char c = _s[_pos];
					if (c == '.' || c == 'e' || c == 'E') floating = true;
					else if (!(c == '-' || c == '+' || (c >= '0' && c <= '9'))) break;
					_pos++;
				}
				string text = _s.Substring(start, _pos - start);
				long l;
				if (!floating && long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out l)) return l;
				double d;
				if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
				throw new FormatException("bad number '" + text + "' at " + start);
			}
		}
	}
}
