/*
 * Keeps one HashSet of values per key inside a single Dictionary. Add creates a key's set the
 * first time that key gets a value, and Remove of a key's last value drops the key, so every
 * stored key holds at least one value. Enumeration flattens the sets into one pair per value. For
 * example, Add("a", 1) twice returns true then false and leaves Count 1 and CountValues 1.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Empires.Utils.Collections
{
	/// <summary>
	/// A dictionary holding a set of values per key. A key without values is removed.
	/// </summary>
	public class MultiValueDictionary<TKey, TValue> : IReadOnlyMultiValueDictionary<TKey, TValue>
	{
		private readonly Dictionary<TKey, HashSet<TValue>> dictionary = new Dictionary<TKey, HashSet<TValue>>();

		public IEnumerable<TKey> Keys => dictionary.Keys;

		public IEnumerable<TValue> Values => dictionary.Values.SelectMany(values => values);

		public IEnumerable<TValue> this[TKey key] => GetValues(key);

		/// <summary>
		/// The number of keys, not of values: {a:{1,2}, b:{3}} gives Count 2, while CountValues
		/// gives 3.
		/// </summary>
		public int Count => dictionary.Count;

		/// <summary>Adds the pair; false when it is there already.</summary>
		public bool Add(TKey key, TValue value)
		{
			// A new key gets its set here, and the add below always succeeds on that empty set, so
			// no key is stored without a value.
			if (!dictionary.TryGetValue(key, out HashSet<TValue> values))
			{
				values = new HashSet<TValue>();
				dictionary.Add(key, values);
			}
			return values.Add(value);
		}

		/// <summary>
		/// Duplicates are skipped silently, and an empty sequence leaves an unknown key absent.
		/// </summary>
		public void Add(TKey key, IEnumerable<TValue> values)
		{
			foreach (TValue value in values)
				Add(key, value);
		}

		public bool Remove(TKey key, TValue value)
		{
			if (!dictionary.TryGetValue(key, out HashSet<TValue> values) || !values.Remove(value))
				return false;
			// Dropping the emptied set keeps Keys and Count free of keys that hold no values.
			if (values.Count == 0)
				dictionary.Remove(key);
			return true;
		}

		public bool Remove(TKey key) => dictionary.Remove(key);

		public void Clear() => dictionary.Clear();

		public bool ContainsEntry(TKey key, TValue value) =>
			dictionary.TryGetValue(key, out HashSet<TValue> values) && values.Contains(value);

		public bool ContainsValue(TValue value) => dictionary.Values.Any(values => values.Contains(value));

		public int CountValues() => dictionary.Values.Sum(values => values.Count);

		/// <summary>
		/// Hands out the stored set itself, not a copy, so later Add and Remove calls on this key
		/// show through it until the key is dropped.
		/// </summary>
		public IEnumerable<TValue> GetValues(TKey key) =>
			dictionary.TryGetValue(key, out HashSet<TValue> values) ? values : Enumerable.Empty<TValue>();

		/// <summary>
		/// For a missing key, values comes back null, not empty as GetValues gives.
		/// </summary>
		public bool TryGetValue(TKey key, out IEnumerable<TValue> values)
		{
			bool found = dictionary.TryGetValue(key, out HashSet<TValue> set);
			values = set;
			return found;
		}

		/// <summary>
		/// Pairs each key with each value in its set.
		/// </summary>
		public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() =>
			dictionary.SelectMany(pair => pair.Value, (pair, value) => new KeyValuePair<TKey, TValue>(pair.Key, value)).GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
