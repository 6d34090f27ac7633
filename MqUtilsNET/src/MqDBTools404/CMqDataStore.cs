using ADODB;

namespace MqDBTools404
{
    public enum cenDSConnectionReturnEnum
    {
        cenDSEnsureOpenConnection = 0,
        cenDSConnectionOpened = 1,
        cenDSConnectionAlreadyOpen = 2,
        cenDSConnectionFailed = 3
    }

    /// <summary>
    /// One data store as the ADO based tools see it: an ADO connection string and its database.
    /// </summary>
    public class CMqDataStore
    {
        private Connection _connection;

        public CMqDataStore(string connectionString, string databaseName)
        {
            ConnectionString = connectionString;
            DatabaseName = databaseName;
        }

        public string ConnectionString { get; }
        public string DatabaseName { get; }

        /// <summary>
        /// Returns the data store's ADO connection, opening it when it is not open; connectionReturn
        /// says which happened. A connection that can't be opened is logged and gives null.
        /// </summary>
        public Connection GetConnection(ref cenDSConnectionReturnEnum connectionReturn)
        {
            if (_connection != null && _connection.State == (int)ObjectStateEnum.adStateOpen)
            {
                connectionReturn = cenDSConnectionReturnEnum.cenDSConnectionAlreadyOpen;
                return _connection;
            }
            try
            {
                Connection connection = new Connection();
                connection.Open(ConnectionString);
                _connection = connection;
                connectionReturn = cenDSConnectionReturnEnum.cenDSConnectionOpened;
            }
            catch (System.Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
                _connection = null;
                connectionReturn = cenDSConnectionReturnEnum.cenDSConnectionFailed;
            }
            return _connection;
        }
    }
}
