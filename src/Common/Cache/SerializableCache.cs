using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Common.Cache
{
    /// <summary>
    /// Key-value store kept in a JSON file as a plain object, key to value, so that it can be edited
    /// by hand. The file is read at construction when it exists and written again on every change.
    /// </summary>
    public class SerializableCache<TKey, TValue>
    {
        private readonly string _filePath;
        private readonly Dictionary<TKey, TValue> _items;
        private readonly object _lock = new object();

        public SerializableCache(string filePath)
        {
            _filePath = filePath;
            _items = File.Exists(filePath)
                ? JsonConvert.DeserializeObject<Dictionary<TKey, TValue>>(File.ReadAllText(filePath)) ?? new Dictionary<TKey, TValue>()
                : new Dictionary<TKey, TValue>();
        }

        public IEnumerable<TValue> Items
        {
            get { lock (_lock) { return _items.Values.ToList(); } }
        }

        public int Count()
        {
            lock (_lock) { return _items.Count; }
        }

        public bool TryGetById(TKey id, out TValue value)
        {
            lock (_lock) { return _items.TryGetValue(id, out value); }
        }

        public void AddOrUpdate(TKey id, TValue value)
        {
            lock (_lock)
            {
                _items[id] = value;
                Save();
            }
        }

        public void Delete(TKey id)
        {
            lock (_lock)
            {
                if (_items.Remove(id))
                {
                    Save();
                }
            }
        }

        private void Save()
        {
            File.WriteAllText(_filePath, JsonConvert.SerializeObject(_items, Formatting.Indented));
        }
    }
}
