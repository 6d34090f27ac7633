using System.Collections.Generic;
using System.Linq;

namespace MqDBTools404
{
    /// <summary>
    /// The data stores of an application, each under its key (the data store's type).
    /// </summary>
    public class CMqDataStoreCollection
    {
        private readonly List<KeyValuePair<int, CMqDataStore>> _items = new List<KeyValuePair<int, CMqDataStore>>();

        public void Add(int key, CMqDataStore dataStore)
        {
            _items.RemoveAll(item => item.Key == key);
            _items.Add(new KeyValuePair<int, CMqDataStore>(key, dataStore));
        }

        /// <summary>
        /// The data stores, in the order of Keys().
        /// </summary>
        public object ItemsArray()
        {
            return _items.Select(item => (object)item.Value).ToArray();
        }

        public object Keys()
        {
            return _items.Select(item => (object)item.Key).ToArray();
        }
    }
}
