using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Bellanor
{
	/// <summary>
	/// Shared helpers: null-safe event firing, number, time and title formatting, sorting, curves
	/// and small collection helpers. Most are extension methods, so they can be called either as
	/// Utils.X(value, ...) or as value.X(...).
	/// </summary>
	public static class Utils
	{
		public static readonly DateTime EpochTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		static System.Random _random = new System.Random();

		/// <summary>
		/// Called once per session from User.Init: reseeds the random source used by Shuffle.
		/// </summary>
		public static void Init()
		{
			_random = new System.Random();
		}

		public static void Quit()
		{
			Application.Quit();
		}

		#region Fire: invoke a delegate only when someone listens

		public static void Fire(this Action a) { if (a != null) a(); }
		public static void Fire<T>(this Action<T> a, T arg) { if (a != null) a(arg); }
		public static void Fire<T1, T2>(this Action<T1, T2> a, T1 arg1, T2 arg2) { if (a != null) a(arg1, arg2); }
		public static void Fire<T1, T2, T3>(this Action<T1, T2, T3> a, T1 arg1, T2 arg2, T3 arg3) { if (a != null) a(arg1, arg2, arg3); }
		public static void Fire(this EventHandler h, object sender) { if (h != null) h(sender, EventArgs.Empty); }
		public static void Fire(this EventHandler h, object sender, EventArgs e) { if (h != null) h(sender, e); }
		public static void Fire<T>(this EventHandler<T> h, object sender, T e) { if (h != null) h(sender, e); }

		#endregion

		#region Numbers

		/// <summary>
		/// Whole numbers with a thousands separator: 1234567 gives "1,234,567".
		/// </summary>
		public static string FormatNumber(this long value, char separator = ',')
		{
			return Group(value.ToString("#,0", CultureInfo.InvariantCulture), separator);
		}

		public static string FormatNumber(this int value, char separator = ',')
		{
			return FormatNumber((long)value, separator);
		}

		/// <summary>
		/// Up to two decimals, trailing zeros dropped: 12.5 gives "12.5", 1500 gives "1,500".
		/// </summary>
		public static string FormatNumber(this double value, char separator = ',')
		{
			return Group(value.ToString("#,0.##", CultureInfo.InvariantCulture), separator);
		}

		public static string FormatNumber(this float value, char separator = ',')
		{
			return FormatNumber((double)value, separator);
		}

		static string Group(string invariant, char separator)
		{
			return separator == ',' ? invariant : invariant.Replace(',', separator);
		}

		static readonly string[] _suffixes = { "", "K", "M", "B", "T" };

		/// <summary>
		/// Short form with K, M, B or T and at most `decimals` decimals, trailing zeros dropped:
		/// 950 gives "950", 12500 gives "12.5K", 3000000 gives "3M".
		/// </summary>
		public static string abreviateNumber(this double value, int decimals = 1)
		{
			double abs = Math.Abs(value);
			int i = 0;
			while (abs >= 1000 && i < _suffixes.Length - 1)
			{
				abs /= 1000;
				i++;
			}
			// Truncate rather than round so 999999 never shows as "1000K".
			double scale = Math.Pow(10, Math.Max(0, decimals));
			abs = Math.Floor(abs * scale) / scale;
			string format = decimals > 0 ? "0." + new string('#', decimals) : "0";
			return (value < 0 ? "-" : "") + abs.ToString(format, CultureInfo.InvariantCulture) + _suffixes[i];
		}

		public static string abreviateNumber(this long value, int decimals = 1) { return abreviateNumber((double)value, decimals); }
		public static string abreviateNumber(this int value, int decimals = 1) { return abreviateNumber((double)value, decimals); }
		public static string abreviateNumber(this float value, int decimals = 1) { return abreviateNumber((double)value, decimals); }

		/// <summary>
		/// For boxed numbers, such as values of the user's modifier dictionary.
		/// </summary>
		public static string abreviateNumber(object value, int decimals = 1)
		{
			return abreviateNumber(value == null ? 0.0 : Convert.ToDouble(value, CultureInfo.InvariantCulture), decimals);
		}

		/// <summary>
		/// Rounds halves away from zero (2.5 gives 3), unlike Math.Round and Mathf.Round.
		/// </summary>
		public static float RealRound(float value)
		{
			return (float)Math.Round((double)value, MidpointRounding.AwayFromZero);
		}

		public static double RealRound(double value)
		{
			return Math.Round(value, MidpointRounding.AwayFromZero);
		}

		/// <summary>
		/// Rounds to the nearest multiple of `multiple`; a multiple of 0 or less leaves the value.
		/// </summary>
		public static float MRound(float value, long multiple)
		{
			if (multiple <= 0)
				return value;
			return (float)(RealRound((double)value / multiple) * multiple);
		}

		/// <summary>
		/// Keeps two significant digits for values of 100 and more, so displayed costs and scores
		/// stay round: 283 gives 280, 1234 gives 1200, 57.4 gives 57.
		/// </summary>
		public static long roundToNiceNumber(double value)
		{
			if (Math.Abs(value) < 100)
				return (long)RealRound(value);
			double step = Math.Pow(10, Math.Floor(Math.Log10(Math.Abs(value))) - 1);
			return (long)(RealRound(value / step) * step);
		}

		/// <summary>
		/// Piecewise linear curve. Each entry starts a segment at input `value` with output
		/// `target` there and slope `unit` per input step. The segment is the last one whose start
		/// is at or below x (the first one below its start), so values before the first start,
		/// e.g. negative seconds, extrapolate down from it.
		/// </summary>
		public static double applySegmentedCurve(List<CurveData> curve, long x)
		{
			if (curve == null || curve.Count == 0)
				return 0;
			CurveData segment = curve[0];
			foreach (var c in curve)
			{
				if (c.value <= x && c.value >= segment.value)
					segment = c;
			}
			return segment.target + (x - segment.value) * segment.unit;
		}

		static readonly int[] _romanValues = { 1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1 };
		static readonly string[] _romanDigits = { "M", "CM", "D", "CD", "C", "XC", "L", "XL", "X", "IX", "V", "IV", "I" };

		/// <summary>
		/// 4 gives "IV"; zero or less gives an empty string.
		/// </summary>
		public static string FormatToRoman(int value)
		{
			var sb = new StringBuilder();
			for (int i = 0; i < _romanValues.Length && value > 0; i++)
			{
				while (value >= _romanValues[i])
				{
					sb.Append(_romanDigits[i]);
					value -= _romanValues[i];
				}
			}
			return sb.ToString();
		}

		public static bool InaccurateEquals(Vector3 a, Vector3 b, float epsilon)
		{
			return Math.Abs(a.x - b.x) <= epsilon && Math.Abs(a.y - b.y) <= epsilon && Math.Abs(a.z - b.z) <= epsilon;
		}

		#endregion

		#region Time

		/// <summary>
		/// The two largest units: "2d 3h", "1h 5m", "4m 12s", "42s". Negative spans give "0s".
		/// </summary>
		public static string FormatTimeSpan(this TimeSpan span)
		{
			if (span.Ticks <= 0)
				return "0s";
			if (span.Days > 0)
				return string.Format("{0}d {1}h", span.Days, span.Hours);
			if (span.Hours > 0)
				return string.Format("{0}h {1}m", span.Hours, span.Minutes);
			if (span.Minutes > 0)
				return string.Format("{0}m {1}s", span.Minutes, span.Seconds);
			return string.Format("{0}s", span.Seconds);
		}

		/// <summary>
		/// The elapsed time since `time` (local), in the "timespan_ago" text: "5m 3s ago".
		/// </summary>
		public static string FormatTimeAgo(DateTime time)
		{
			return string.Format(Game.instance.text.GetText("timespan_ago"), FormatTimeSpan(DateTime.Now - time));
		}

		/// <summary>
		/// Server times are milliseconds since the Unix epoch; the result is UTC.
		/// </summary>
		public static DateTime FromUnixTime(long milliseconds)
		{
			return EpochTime.AddMilliseconds(milliseconds);
		}

		public static long NowUnixTime()
		{
			return MsSinceEpoch();
		}

		public static long MsSinceEpoch()
		{
			return (long)(DateTime.UtcNow - EpochTime).TotalMilliseconds;
		}

		#endregion

		#region Strings

		/// <summary>
		/// Upper-cases the first letter of every word and leaves the rest as is: "iron cap" gives
		/// "Iron Cap". Spaces, including leading ones, are kept.
		/// </summary>
		public static string FormatTitle(this string s)
		{
			if (string.IsNullOrEmpty(s))
				return s;
			var chars = s.ToCharArray();
			bool wordStart = true;
			for (int i = 0; i < chars.Length; i++)
			{
				if (char.IsWhiteSpace(chars[i]))
				{
					wordStart = true;
				}
				else
				{
					if (wordStart)
						chars[i] = char.ToUpper(chars[i]);
					wordStart = false;
				}
			}
			return new string(chars);
		}

		public static string Fmt(this string format, params object[] args)
		{
			return string.Format(format, args);
		}

		public static int FastIndexOf(this string source, string value)
		{
			if (source == null || value == null)
				return -1;
			return source.IndexOf(value, StringComparison.Ordinal);
		}

		public static string ReplaceFirst(string text, string search, string replace)
		{
			int pos = text.IndexOf(search, StringComparison.Ordinal);
			if (pos < 0)
				return text;
			return text.Substring(0, pos) + replace + text.Substring(pos + search.Length);
		}

		/// <summary>
		/// Wraps at spaces so no line is longer than `lineLength`, where words allow. Existing line
		/// breaks are kept. With `cutWords`, a word longer than a line is cut across lines.
		/// </summary>
		public static string ToMultiLineString(string text, int lineLength, bool cutWords)
		{
			if (string.IsNullOrEmpty(text) || lineLength <= 0)
				return text;
			var result = new StringBuilder();
			var lines = text.Split('\n');
			for (int l = 0; l < lines.Length; l++)
			{
				if (l > 0)
					result.Append('\n');
				int current = 0;
				foreach (var w in lines[l].Split(' '))
				{
					string word = w;
					if (current > 0 && current + 1 + word.Length > lineLength)
					{
						result.Append('\n');
						current = 0;
					}
					else if (current > 0)
					{
						result.Append(' ');
						current++;
					}
					while (cutWords && word.Length > lineLength)
					{
						result.Append(word, 0, lineLength - current).Append('\n');
						word = word.Substring(lineLength - current);
						current = 0;
					}
					result.Append(word);
					current += word.Length;
				}
			}
			return result.ToString();
		}

		public static Regex CreateRegex(string pattern)
		{
			return new Regex(pattern, RegexOptions.Compiled | RegexOptions.CultureInvariant);
		}

		#endregion

		#region Collections

		/// <summary>
		/// In-place sort of an array with a comparison over objects. Arrays of a derived element
		/// type (Customer[], Module[]) are sorted in place too.
		/// </summary>
		public static void Quicksort(this object[] array, Comparison<object> compare)
		{
			if (array != null && array.Length > 1)
				Quicksort(array, compare, 0, array.Length - 1);
		}

		static void Quicksort(object[] a, Comparison<object> compare, int lo, int hi)
		{
			while (lo < hi)
			{
				object pivot = a[lo + (hi - lo) / 2];
				int i = lo, j = hi;
				while (i <= j)
				{
					while (compare(a[i], pivot) < 0) i++;
					while (compare(a[j], pivot) > 0) j--;
					if (i <= j)
					{
						object t = a[i]; a[i] = a[j]; a[j] = t;
						i++; j--;
					}
				}
				// Recurse into the smaller side, loop on the larger one.
				if (j - lo < hi - i)
				{
					Quicksort(a, compare, lo, j);
					lo = i;
				}
				else
				{
					Quicksort(a, compare, i, hi);
					hi = j;
				}
			}
		}

		/// <summary>
		/// Fisher-Yates shuffle in place.
		/// </summary>
		public static void Shuffle<T>(this IList<T> list)
		{
			for (int i = list.Count - 1; i > 0; i--)
			{
				int k = _random.Next(i + 1);
				T t = list[i]; list[i] = list[k]; list[k] = t;
			}
		}

		/// <summary>
		/// Appends `value` to the list stored under `key`, creating the list on first use.
		/// </summary>
		public static void AddValueToList<K, V>(this Dictionary<K, List<V>> dict, K key, V value)
		{
			List<V> list;
			if (!dict.TryGetValue(key, out list))
			{
				list = new List<V>();
				dict[key] = list;
			}
			list.Add(value);
		}

		/// <summary>
		/// Destroys every child of `parent`. With `immediate` they are gone before this returns, so
		/// children added right after are the only ones left; otherwise they go at the end of the
		/// frame.
		/// </summary>
		public static void DestroyChildren(this Transform parent, bool immediate = false)
		{
			if (parent == null)
				return;
			for (int i = parent.childCount - 1; i >= 0; i--)
			{
				var child = parent.GetChild(i).gameObject;
				if (immediate)
					UnityEngine.Object.DestroyImmediate(child);
				else
					UnityEngine.Object.Destroy(child);
			}
		}

		#endregion
	}
}
