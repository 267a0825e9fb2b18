using System;
using System.Collections.Generic;
using System.Linq;

namespace Empires.Utils.Collections
{
	public static class Extensions
	{
		public static bool None<T>(this IEnumerable<T> source) => !source.Any();

		public static bool None<T>(this IEnumerable<T> source, Func<T, bool> predicate) => !source.Any(predicate);

		/// <summary>The element with the greatest key; the first of equals.</summary>
		public static T MaxElement<T, TKey>(this IEnumerable<T> source, Func<T, TKey> selector) =>
			Extreme(source, selector, 1);

		/// <summary>The element with the least key; the first of equals.</summary>
		public static T MinElement<T, TKey>(this IEnumerable<T> source, Func<T, TKey> selector) =>
			Extreme(source, selector, -1);

		private static T Extreme<T, TKey>(IEnumerable<T> source, Func<T, TKey> selector, int sign)
		{
			Comparer<TKey> comparer = Comparer<TKey>.Default;
			using (IEnumerator<T> e = source.GetEnumerator())
			{
				if (!e.MoveNext())
					throw new InvalidOperationException("The sequence is empty.");
				T best = e.Current;
				if (!e.MoveNext())
					return best; // A single element is not measured, so DefaultIfEmpty's default comes back as it is.
				TKey bestKey = selector(best);
				do
				{
					TKey key = selector(e.Current);
					if (sign * comparer.Compare(key, bestKey) > 0)
					{
						best = e.Current;
						bestKey = key;
					}
				} while (e.MoveNext());
				return best;
			}
		}

		/// <summary>A new list of the elements of list that are not in other, in order.</summary>
		public static List<T> ListExcept<T>(this List<T> list, IEnumerable<T> other)
		{
			var exclude = new HashSet<T>(other);
			return list.Where(item => !exclude.Contains(item)).ToList();
		}

		public static int IndexOf<T>(this IReadOnlyList<T> list, T item)
		{
			EqualityComparer<T> comparer = EqualityComparer<T>.Default;
			for (int i = 0; i < list.Count; i++)
				if (comparer.Equals(list[i], item))
					return i;
			return -1;
		}
	}
}
