namespace CyneZo
{
    /// <summary>
    /// Where a data store is: Location is the server and Name the database. Without a Username the
    /// connection uses integrated security.
    /// </summary>
    public class DataStoreInfo
    {
        public VNDataStore.DataStoreType DSType { get; set; }
        public string Location { get; set; }
        public string Name { get; set; }
        public VNDataStore.DataStoreProvider Provider { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
