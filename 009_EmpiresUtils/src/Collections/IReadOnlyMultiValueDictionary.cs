using System.Collections.Generic;

namespace Empires.Utils.Collections
{
	/// <summary>
	/// A read only view of a dictionary holding a set of values per key. It enumerates one
	/// pair per value.
	/// </summary>
	public interface IReadOnlyMultiValueDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>
	{
		IEnumerable<TKey> Keys { get; }

		/// <summary>The values of the key, empty for an unknown key.</summary>
		IEnumerable<TValue> this[TKey key] { get; }

		IEnumerable<TValue> GetValues(TKey key);

		/// <summary>The number of values under all keys.</summary>
		int CountValues();
	}
}
