/*
 * Every read goes straight to the inner Dictionary, and every write that changes it raises
 * MapChanged afterwards with the key and the kind of change. The indexer tells inserts from
 * changes, Remove reports only keys it removed, and Clear reports a Reset with a null key. Keys,
 * Values and enumeration are the inner dictionary's own.
 */
using System.Collections;
using System.Collections.Generic;
using Windows.Foundation.Collections;

namespace ChizroidM.Common
{
    /// <summary>
    /// A string-to-object map that reports each change through MapChanged.
    /// </summary>
    public class ObservableDictionary : IObservableMap<string, object>
    {
        private class MapChangedEventArgs : IMapChangedEventArgs<string>
        {
            public MapChangedEventArgs(CollectionChange change, string key)
            {
                CollectionChange = change;
                Key = key;
            }

            public CollectionChange CollectionChange { get; private set; }
            public string Key { get; private set; }
        }

        private Dictionary<string, object> _dictionary = new Dictionary<string, object>();

        public event MapChangedEventHandler<string, object> MapChanged;

        private void raiseMapChanged(CollectionChange change, string key)
        {
            // Copied to a local so that a handler removed between the null check and the call
            // cannot leave it null.
            MapChangedEventHandler<string, object> handler = MapChanged;
            if (handler != null)
            {
                handler(this, new MapChangedEventArgs(change, key));
            }
        }

        public object this[string key]
        {
            get { return _dictionary[key]; }
            set
            {
                // Checked before the assignment, since afterwards the key always exists: setting
                // "a" twice raises ItemInserted, then ItemChanged.
                bool exists = _dictionary.ContainsKey(key);
                _dictionary[key] = value;
                raiseMapChanged(exists ? CollectionChange.ItemChanged : CollectionChange.ItemInserted, key);
            }
        }

        public void Add(string key, object value)
        {
            // A duplicate key throws here, so no event is raised for it.
            _dictionary.Add(key, value);
            raiseMapChanged(CollectionChange.ItemInserted, key);
        }

        public void Add(KeyValuePair<string, object> item)
        {
            Add(item.Key, item.Value);
        }

        public bool Remove(string key)
        {
            if (!_dictionary.Remove(key))
            {
                return false;
            }
            raiseMapChanged(CollectionChange.ItemRemoved, key);
            return true;
        }

        public bool Remove(KeyValuePair<string, object> item)
        {
            // The pair must match on value too, so a key holding another value is left alone and
            // false is returned.
            return Contains(item) && Remove(item.Key);
        }

        public void Clear()
        {
            _dictionary.Clear();
            // Raised even when the map was already empty.
            raiseMapChanged(CollectionChange.Reset, null);
        }

        public ICollection<string> Keys { get { return _dictionary.Keys; } }
        public ICollection<object> Values { get { return _dictionary.Values; } }
        public int Count { get { return _dictionary.Count; } }
        public bool IsReadOnly { get { return false; } }

        public bool ContainsKey(string key)
        {
            return _dictionary.ContainsKey(key);
        }

        public bool TryGetValue(string key, out object value)
        {
            return _dictionary.TryGetValue(key, out value);
        }

        public bool Contains(KeyValuePair<string, object> item)
        {
            // Dictionary implements Contains and CopyTo for pairs explicitly, so they are reached
            // through the interface.
            return ((ICollection<KeyValuePair<string, object>>)_dictionary).Contains(item);
        }

        public void CopyTo(KeyValuePair<string, object>[] array, int arrayIndex)
        {
            ((ICollection<KeyValuePair<string, object>>)_dictionary).CopyTo(array, arrayIndex);
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            return _dictionary.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
