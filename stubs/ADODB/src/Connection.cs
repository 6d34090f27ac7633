// Stand-in for the ADODB COM library, which can't be had off Windows: the ADODB members the program
// calls, carried out over ADO.NET. An ADO connection string names an OLE DB provider for SQL Server
// (SQLOLEDB, SQLNCLI, MSOLEDBSQL or none); the connection is opened through the ADO.NET provider that
// the application setting SqlServerProvider names, System.Data.SqlClient without it.
using System;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace ADODB
{
    public enum ObjectStateEnum { adStateClosed = 0, adStateOpen = 1 }
    public enum CursorTypeEnum { adOpenUnspecified = -1, adOpenForwardOnly = 0, adOpenKeyset = 1, adOpenDynamic = 2, adOpenStatic = 3 }
    public enum LockTypeEnum { adLockUnspecified = -1, adLockReadOnly = 1, adLockPessimistic = 2, adLockOptimistic = 3, adLockBatchOptimistic = 4 }
    public enum CommandTypeEnum { adCmdUnspecified = -1, adCmdText = 1, adCmdTable = 2, adCmdStoredProc = 4, adCmdUnknown = 8 }
    public enum StringFormatEnum { adClipString = 2 }

    public class Connection
    {
        public const string ADO_NET_PROVIDER = "System.Data.SqlClient";
        public const string SETTING_SQL_SERVER_PROVIDER = "SqlServerProvider";

        private DbConnection _connection;

        public string ConnectionString { get; set; } = "";

        public int State => _connection != null && _connection.State == System.Data.ConnectionState.Open ? (int)ObjectStateEnum.adStateOpen : (int)ObjectStateEnum.adStateClosed;

        internal DbConnection DbConnection => _connection;

        public void Open(string ConnectionString = "", string UserID = "", string Password = "", int Options = -1)
        {
            if (!string.IsNullOrEmpty(ConnectionString))
            {
                this.ConnectionString = ConnectionString;
            }
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder { ConnectionString = this.ConnectionString };
            builder.Remove("Provider");
            if (!string.IsNullOrEmpty(UserID))
            {
                builder["User ID"] = UserID;
                builder["Password"] = Password;
            }
            _connection = DbProviderFactories.GetFactory(ConfigurationManager.AppSettings[SETTING_SQL_SERVER_PROVIDER] ?? ADO_NET_PROVIDER).CreateConnection();
            _connection.ConnectionString = builder.ConnectionString;
            _connection.Open();
        }

        public void Close()
        {
            _connection?.Close();
            _connection = null;
        }

        /// <summary>
        /// Runs the command text. A statement that returns rows gives an open Recordset over them;
        /// otherwise the Recordset is closed and RecordsAffected holds the count.
        /// </summary>
        public Recordset Execute(string CommandText, out object RecordsAffected, int Options = -1)
        {
            using (DbCommand command = CreateCommand(CommandText))
            using (DbDataReader reader = command.ExecuteReader())
            {
                Recordset rs = new Recordset();
                DataTable table = new DataTable();
                if (reader.FieldCount > 0)
                {
                    table.Load(reader);
                    rs.Attach(table, this, null);
                }
                RecordsAffected = reader.RecordsAffected;
                return rs;
            }
        }

        internal DbCommand CreateCommand(string sql)
        {
            if (_connection == null)
            {
                throw new InvalidOperationException("The connection is not open.");
            }
            DbCommand command = _connection.CreateCommand();
            command.CommandText = sql;
            return command;
        }
    }
}
