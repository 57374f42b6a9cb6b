/*
 * Extension helpers for List<T>. Resize trims from the end or pads with a template value.
 * SortedInsert keeps an already sorted list sorted by inserting at the position BinarySearch
 * reports. ComparisonComparer adapts a Comparison delegate to the IComparer that BinarySearch
 * expects.
 */
using System.Collections.Generic;
using System.Linq;

namespace Bellanor {
	public static class Collections {

		public static void Resize<T>(this List<T> list, int size) {
			Resize(list, size, default(T));
		}

		public static void Resize<T>(this List<T> list, int size, T template) {
			int cur = list.Count;
			if (size < cur) {
				list.RemoveRange(size, cur - size);
			} else if (size > cur) {
				// Enumerable.Repeat yields the same value each time, so a reference-type template
				// adds one shared instance several times.
				list.AddRange(Enumerable.Repeat(template, size - cur));
			}
		}

		public class ComparisonComparer<T> : IComparer<T>
		{
			private readonly System.Comparison<T> _comparison;

			public ComparisonComparer(System.Comparison<T> comparison)
			{
				_comparison = comparison;
			}

			public int Compare(T x, T y)
			{
				return _comparison(x, y);
			}
		}

		public static void SortedInsert<T>(this List<T> list, T item) {
			var index = list.BinarySearch(item);
			// A miss returns the bitwise complement of the next larger element's index, and ~
			// turns it back. Example: inserting 4 into [1,3,5] gives ~2 = -3, then index 2, giving
			// [1,3,4,5]. On a match the item goes before the equal element that was found.
			var positiveIndex = index < 0 ? ~index : index;
			list.Insert(positiveIndex, item);
		}

		public static void SortedInsert<T>(this List<T> list, T item, System.Comparison<T> comparison) {
			var index = list.BinarySearch(item, new ComparisonComparer<T>(comparison));
			var positiveIndex = index < 0 ? ~index : index;
			list.Insert(positiveIndex, item);
		}

	}
}
