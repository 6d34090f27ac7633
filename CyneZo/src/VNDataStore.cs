using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Linq;
using MqDBTools404;
using MqUtilsNET;

namespace CyneZo
{
    /// <summary>
    /// One database of the program. Every statement runs through ADO.NET's provider model: SQL Server is
    /// served by the provider whose invariant name the application setting SqlServerProvider gives,
    /// System.Data.SqlClient without it. SQL errors are thrown to the caller.
    /// </summary>
    public class VNDataStore
    {
        /// <summary>
        /// The role of a data store. Several names are used for a project's own records store.
        /// </summary>
        public enum DataStoreType
        {
            NONE = 0,
            cenDef = 1,
            cenUsers = 2,
            cenOther = 3,
            License = 4,
            Records = 5,
            VNDB = 6,
            SQL = 7,
            MSSQLQuariria = 8,
            WEBQuaririaExpanded = 9,
            UserData = 10,
            Action = 11,
            ActionsDataRecords = 12,
            VN_PROJ_WORKFLOW_DATASTORE = 13,
            VN_GLOBAL_AND_PROJECTS_SETTINGS_DATASTORE = 14,
            Groups = 15
        }

        public enum DataStoreProvider
        {
            cenSQLServer = 1
        }

        public const string SQL_SERVER_PROVIDER = "System.Data.SqlClient";
        public const string SETTING_SQL_SERVER_PROVIDER = "SqlServerProvider";

        public static DbProviderFactory ProviderFactory =>
            DbProviderFactories.GetFactory(ConfigurationManager.AppSettings[SETTING_SQL_SERVER_PROVIDER] ?? SQL_SERVER_PROVIDER);

        public VNDataStore(DataStoreInfo info)
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            builder["Data Source"] = info.Location;
            builder["Initial Catalog"] = info.Name;
            if (string.IsNullOrEmpty(info.Username))
            {
                builder["Integrated Security"] = "SSPI";
            }
            else
            {
                builder["User ID"] = info.Username;
                builder["Password"] = info.Password;
            }
            DSType = info.DSType;
            Provider = info.Provider;
            Location = info.Location;
            DatabaseName = info.Name;
            ConnectionString = builder.ConnectionString;
        }

        /// <summary>
        /// From an ADO data store: its connection string may name an OLE DB provider, which ADO.NET
        /// doesn't take.
        /// </summary>
        public VNDataStore(CMqDataStore mqDataStore) : this(mqDataStore.ConnectionString, mqDataStore.DatabaseName)
        {
        }

        /// <summary>
        /// A connection string for SQL Server and the database to use in it.
        /// </summary>
        public VNDataStore(string connectionString, string databaseName)
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            builder.Remove("Provider");
            builder.Remove("Database");
            builder["Initial Catalog"] = databaseName;
            if (builder.TryGetValue("Data Source", out object location) || builder.TryGetValue("Server", out location))
            {
                Location = Convert.ToString(location);
            }
            DSType = DataStoreType.cenOther;
            Provider = DataStoreProvider.cenSQLServer;
            DatabaseName = databaseName;
            ConnectionString = builder.ConnectionString;
        }

        public DataStoreType DSType { get; set; }
        public DataStoreProvider Provider { get; }
        public int ProviderType => (int)Provider;
        public string Location { get; }
        public string DatabaseName { get; }
        public string DatabaseFullName => Location + "." + DatabaseName;
        public string ConnectionString { get; }

        private CMqDataStore _mqDataStore;

        /// <summary>
        /// The same database for the ADO based tools, which keep its connection open.
        /// </summary>
        public CMqDataStore MQDataStore => _mqDataStore ?? (_mqDataStore = new CMqDataStore("Provider=SQLOLEDB;" + ConnectionString, DatabaseName));

        public DbConnection OpenConnection()
        {
            DbConnection connection = ProviderFactory.CreateConnection();
            connection.ConnectionString = ConnectionString;
            connection.Open();
            return connection;
        }

        public bool TestConnection()
        {
            try
            {
                using (OpenConnection())
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return false;
            }
        }

        /// <summary>
        /// Runs the SQL with the values as parameters @p0, @p1, ... timeout is in seconds, 0 waits
        /// without limit.
        /// </summary>
        private T Run<T>(string sql, int timeout, object[] values, Func<DbCommand, T> execute)
        {
            using (DbConnection connection = OpenConnection())
            using (DbCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                if (timeout >= 0)
                {
                    command.CommandTimeout = timeout;
                }
                for (int i = 0; i < values.Length; i++)
                {
                    DbParameter parameter = command.CreateParameter();
                    parameter.ParameterName = "@p" + i;
                    parameter.Value = values[i] ?? DBNull.Value;
                    command.Parameters.Add(parameter);
                }
                try
                {
                    return execute(command);
                }
                catch (Exception)
                {
                    MqEventLog.LogWarning("VNDataStore failed in " + DatabaseName + " to run: " + sql);
                    throw;
                }
            }
        }

        public DataSet ExecuteQuery(string sql, params object[] values)
        {
            return Run(sql, -1, values, command =>
            {
                DbDataAdapter adapter = ProviderFactory.CreateDataAdapter();
                adapter.SelectCommand = command;
                DataSet ds = new DataSet();
                adapter.Fill(ds);
                return ds;
            });
        }

        public DataSet ExecuteQuery(SQLStatementBuilder sql)
        {
            return ExecuteQuery(sql.ToString());
        }

        public int ExecuteNonQuery(string sql, int timeout, params object[] values)
        {
            return Run(sql, timeout, values, command => command.ExecuteNonQuery());
        }

        public int ExecuteNonQuery(string sql)
        {
            return ExecuteNonQuery(sql, -1);
        }

        public int ExecuteNonQuery(SQLStatementBuilder sql)
        {
            return ExecuteNonQuery(sql.ToString());
        }

        public object ExecuteScalar(string sql, params object[] values)
        {
            return Run(sql, -1, values, command => command.ExecuteScalar());
        }

        public object ExecuteScalar(SQLStatementBuilder sql)
        {
            return ExecuteScalar(sql.ToString());
        }

        /// <summary>
        /// The first row, or null when there is none.
        /// </summary>
        public VNDataRow GetRow(SQLStatement sql)
        {
            DataSet ds = ExecuteQuery(sql.GetSQL());
            if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
            {
                return new VNDataRow(ds.Tables[0].Rows[0]);
            }
            return null;
        }

        public VNDataRow GetRow(SQLStatementBuilder sql)
        {
            return GetRow(sql.GetSQL());
        }

        /// <summary>
        /// The first row of the SQL, its values as parameters @p0, @p1, ...; null when there is none.
        /// </summary>
        public VNDataRow GetRow(string sql, params object[] values)
        {
            DataSet ds = ExecuteQuery(sql, values);
            return ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0 ? new VNDataRow(ds.Tables[0].Rows[0]) : null;
        }

        public VNDataRowCollection ExecuteQuery_GetRows(SQLStatement sql)
        {
            return new VNDataRowCollection(ExecuteQuery(sql.GetSQL()));
        }

        /// <summary>
        /// The first column of the first row as an ID, ChoiceTable.ID_NotFound when there is no row.
        /// </summary>
        public int Execute_GetID(SQLStatement sql)
        {
            VNDataRow row = GetRow(sql);
            return row == null ? ChoiceTable.ID_NotFound : MqCenUtils.IfNullL(row.DataRow[0]);
        }

        /// <summary>
        /// The first column of every row as IDs; the values are parameters @p0, @p1, ...
        /// </summary>
        public int[] Execute_GetIDs(string sql, params object[] values)
        {
            DataSet ds = ExecuteQuery(sql, values);
            if (ds.Tables.Count == 0)
            {
                return new int[0];
            }
            return ds.Tables[0].Rows.Cast<DataRow>().Select(row => MqCenUtils.IfNullL(row[0])).ToArray();
        }

        public DBTable GetTable(string tableName)
        {
            return new DBTable(this, tableName);
        }

        /// <summary>
        /// The names of the user tables.
        /// </summary>
        public List<string> DataTables()
        {
            DataSet ds = ExecuteQuery("SELECT name FROM sys.objects WHERE type = 'U' ORDER BY name");
            return ds.Tables[0].Rows.Cast<DataRow>().Select(row => MqCenUtils.IfNull(row[0])).ToList();
        }

        /// <summary>
        /// The database's default collation, "" when it can't be read.
        /// </summary>
        public string Collation()
        {
            try
            {
                return MqCenUtils.IfNull(ExecuteScalar("SELECT DATABASEPROPERTYEX(DB_NAME(), 'Collation')"));
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return "";
            }
        }
    }
}
