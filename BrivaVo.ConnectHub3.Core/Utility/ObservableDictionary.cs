/*
 * A dictionary stored as an ordered list of key/value pair items, so that every change goes
 * through the ObservableCollection base and raises its change events. Each lookup scans the list
 * from the start with the default key comparer, so it costs time in proportion to the count, and
 * the first matching pair wins. The dictionary members take _lock around each read or change.
 * Keys, Values and enumeration return copies taken under that lock, so later changes do not show
 * in them.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;

namespace BrivaVo.ConnectHub3.Core.Utility
{
    /// <summary>
    /// A dictionary kept as an observable list of key/value pairs, so that adding, replacing and
    /// removing entries raise CollectionChanged with ObservableKeyValuePair items.
    /// </summary>
    public class ObservableDictionary<TKey, TValue> : ObservableCollection<ObservableKeyValuePair<TKey, TValue>>, IDictionary<TKey, TValue>
    {
        private readonly object _lock = new object();

        public TValue this[TKey key]
        {
            get
            {
                lock (_lock)
                {
                    var pair = Find(key);
                    if (pair == null)
                    {
                        throw new KeyNotFoundException($"{key}");
                    }
                    return pair.Value;
                }
            }
            set
            {
                lock (_lock)
                {
                    // Replacing at the found index keeps the entry's position and raises a replace
                    // event. A new key is appended at the end, so entries stay in insertion order.
                    int index = IndexOfKey(key);
                    if (index < 0)
                    {
                        Add(new ObservableKeyValuePair<TKey, TValue>(key, value));
                    }
                    else
                    {
                        this[index] = new ObservableKeyValuePair<TKey, TValue>(key, value);
                    }
                }
            }
        }

        public ICollection<TKey> Keys
        {
            // ToList copies the keys, so the returned collection does not follow later changes.
            get { lock (_lock) { return Items.Select(x => x.Key).ToList(); } }
        }

        public ICollection<TValue> Values
        {
            get { lock (_lock) { return Items.Select(x => x.Value).ToList(); } }
        }

        bool ICollection<KeyValuePair<TKey, TValue>>.IsReadOnly => false;

        /// <summary>
        /// Throws when the key exists, as a dictionary does.
        /// </summary>
        public void Add(TKey key, TValue value)
        {
            lock (_lock)
            {
                // Checking and adding under one lock keeps the keys distinct, unlike the indexer
                // setter, which replaces an existing key instead of throwing.
                if (IndexOfKey(key) >= 0)
                {
                    throw new ArgumentException($"An item with the same key has already been added. Key: {key}");
                }
                Add(new ObservableKeyValuePair<TKey, TValue>(key, value));
            }
        }

        public void Add(KeyValuePair<TKey, TValue> item)
        {
            Add(item.Key, item.Value);
        }

        public bool ContainsKey(TKey key)
        {
            lock (_lock)
            {
                return IndexOfKey(key) >= 0;
            }
        }

        public bool Remove(TKey key)
        {
            lock (_lock)
            {
                int index = IndexOfKey(key);
                if (index < 0)
                {
                    return false;
                }
                RemoveAt(index);
                return true;
            }
        }

        public bool TryGetValue(TKey key, [MaybeNullWhen(false)] out TValue value)
        {
            lock (_lock)
            {
                var pair = Find(key);
                value = pair == null ? default : pair.Value;
                return pair != null;
            }
        }

        /// <summary>
        /// The key at the index, or default when the index is out of range.
        /// </summary>
        public TKey GetKeyFromIndex(int index)
        {
            lock (_lock)
            {
                // For example, with 3 entries, both index 3 and index -1 give default.
                return (0 <= index && index < Count) ? this[index].Key : default;
            }
        }

        public bool Contains(KeyValuePair<TKey, TValue> item)
        {
            // True only when the key is present and its stored value equals item.Value. The same
            // key with another value gives false, so Remove(item) then removes nothing.
            return TryGetValue(item.Key, out var value) && EqualityComparer<TValue>.Default.Equals(value, item.Value);
        }

        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
        {
            lock (_lock)
            {
                // Enumerates the snapshot from GetEnumerator below. Monitor locks are re-entrant,
                // so taking _lock again there does not block. A too-small array throws once the
                // index passes its end, after the earlier pairs are written.
                foreach (var pair in this)
                {
                    array[arrayIndex++] = new KeyValuePair<TKey, TValue>(pair.Key, pair.Value);
                }
            }
        }

        public bool Remove(KeyValuePair<TKey, TValue> item)
        {
            return Contains(item) && Remove(item.Key);
        }

        /// <summary>
        /// Hides the base enumerator so that foreach over this type yields KeyValuePair values. The
        /// copy made under the lock lets the caller change the dictionary while enumerating.
        /// </summary>
        public new IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            List<KeyValuePair<TKey, TValue>> pairs;
            lock (_lock)
            {
                pairs = Items.Select(x => new KeyValuePair<TKey, TValue>(x.Key, x.Value)).ToList();
            }
            return pairs.GetEnumerator();
        }

        /// <summary>
        /// Gives null when no key matches, which the indexer getter and TryGetValue test for.
        /// </summary>
        private ObservableKeyValuePair<TKey, TValue> Find(TKey key)
        {
            return Items.FirstOrDefault(x => EqualityComparer<TKey>.Default.Equals(x.Key, key));
        }

        /// <summary>
        /// Gives the index of the first matching key, or -1 when none matches.
        /// </summary>
        private int IndexOfKey(TKey key)
        {
            for (int i = 0; i < Items.Count; i++)
            {
                if (EqualityComparer<TKey>.Default.Equals(Items[i].Key, key))
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
