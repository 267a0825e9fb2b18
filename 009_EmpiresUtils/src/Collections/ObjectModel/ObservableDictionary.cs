/*
 * Holds each pair twice: in a Dictionary for unique keys, and in a List that keeps the order they
 * were added. Add and Clear update both and then raise CollectionChanged and PropertyChanged for
 * "Count" and "Item[]", so bound views refresh.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Empires.Utils.Collections.ObjectModel
{
	/// <summary>
	/// A dictionary that tells bound views when pairs are added or it is cleared. It enumerates its
	/// pairs in the order they were added.
	/// </summary>
	public class ObservableDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>, INotifyCollectionChanged, INotifyPropertyChanged
	{
		private readonly List<KeyValuePair<TKey, TValue>> pairs = new List<KeyValuePair<TKey, TValue>>();
		private readonly Dictionary<TKey, TValue> dictionary = new Dictionary<TKey, TValue>();

		public event NotifyCollectionChangedEventHandler CollectionChanged;
		public event PropertyChangedEventHandler PropertyChanged;

		public void Add(TKey key, TValue value)
		{
			// The dictionary add comes first, so a duplicate key throws before the list changes or
			// any event is raised.
			dictionary.Add(key, value);
			var pair = new KeyValuePair<TKey, TValue>(key, value);
			pairs.Add(pair);
			// The new pair is last, so its index is Count - 1: the third pair added is reported at
			// index 2.
			Changed(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, pair, pairs.Count - 1));
		}

		public void Clear()
		{
			dictionary.Clear();
			pairs.Clear();
			// Reset carries no items, so views reload the whole collection.
			Changed(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
		}

		private void Changed(NotifyCollectionChangedEventArgs args)
		{
			CollectionChanged?.Invoke(this, args);
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Count"));
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
		}

		public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => pairs.GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
