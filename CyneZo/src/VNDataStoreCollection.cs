using System.Collections.Generic;

namespace CyneZo
{
    /// <summary>
    /// The data stores of a session or project, one for each DataStoreType.
    /// </summary>
    public class VNDataStoreCollection
    {
        private readonly Dictionary<int, VNDataStore> _stores = new Dictionary<int, VNDataStore>();

        public IEnumerable<VNDataStore> List => _stores.Values;

        public void Add(VNDataStore ds)
        {
            _stores[(int)ds.DSType] = ds;
        }

        /// <summary>
        /// Null when the collection has no data store of that type.
        /// </summary>
        public VNDataStore Get(int dsType)
        {
            _stores.TryGetValue(dsType, out VNDataStore ds);
            return ds;
        }

        public VNDataStore Get(VNDataStore.DataStoreType dsType)
        {
            return Get((int)dsType);
        }
    }
}
