/*
 * Each call wraps a new empty Dictionary, giving a fresh read-only dictionary with no entries.
 */
using System.Collections.Generic;

namespace Empires.Utils.Collections
{
	public static class ReadOnlyDictionary
	{
		public static IReadOnlyDictionary<TKey, TValue> Empty<TKey, TValue>() =>
			new System.Collections.ObjectModel.ReadOnlyDictionary<TKey, TValue>(new Dictionary<TKey, TValue>());
	}
}
