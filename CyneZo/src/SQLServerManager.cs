/*
 * Sets up a SQL Server instance for the application. It connects to the master database with
 * administrator credentials, creates a fixed application login and adds that login to the sysadmin
 * server role. The login name and password come from GetVZU and GetVZP, which return them only
 * when given the class's key. Each step opens its own master store through GetMasterDB. Failures
 * in the public methods are logged and reported as false or an empty string, not thrown.
 */
using MqUtilsNET;
using System;

namespace CyneZo
{

    public class SQLServerManager
    {
        private const string VZ_ENC_KEY = "<ENCRYPTION_KEY>";

        private string _sqlServerName;
        public SQLServerManager(string sqlServerName)
        {
            _sqlServerName = sqlServerName;
        }

        /// <summary>
        /// Returns true only when the connection test, the login creation and the role assignment
        /// all succeed. msg explains a failed connection or role assignment. When AddLogin fails or
        /// an exception is caught, msg stays empty and the details are only in the event log.
        /// </summary>
        public bool InitializeForVZ(string saLogon, string saPassword, out string msg)
        {
            bool success = false;
            msg = ""; // Clears message

            try
            {
                VNDataStore ds = GetMasterDB(saLogon, saPassword);

                // Make sure we can connect to the master db...
                if (ds.TestConnection())
                {
                    if (AddLogin(GetVZU(VZ_ENC_KEY), GetVZP(VZ_ENC_KEY), saLogon, saPassword))
                    {
                        if (AddUserToSysAdmins(GetVZU(VZ_ENC_KEY), saLogon, saPassword))
                        {
                            success = true;
                        }
                        else // Failed to add the login to the sysadmins role
                        {
                            msg = "Could not add the SQL Server logon " + GetVZU(VZ_ENC_KEY) + " to the SysAdmins role.";
                        }
                    }
                }
                else // Cannot connect to the master database using system admin login credentials.
                {
                    msg = "Cannot connect to the master database in the SQL Server " + _sqlServerName;
                }
            }
            catch (System.Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return success;
        }
        public bool AddLogin(string newLogon, string newLogonPassword, string saLogon, string saPassword)
        {
            bool success = false;
            try
            {
                // The login is created and then given its password again through sp_password, both
                // on the same master store.
                string sql = "sp_addlogin " + BracketValue(newLogon) + "," + BracketValue(newLogonPassword);
                VNDataStore ds = GetMasterDB(saLogon, saPassword);
                ds.ExecuteNonQuery(sql, 0);
                MqEventLog.LogInformation("Executed the command to create the new logon " + newLogon);
                sql = "sp_password NULL," + BracketValue(newLogonPassword) + "," + BracketValue(newLogon);
                ds.ExecuteNonQuery(sql, 0);

                success = true;
            }
            catch (System.Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return success;
        }

        /// <summary>
        /// Wraps the value in square brackets and doubles any ] inside it, e.g. a]b gives [a]]b].
        /// Null is treated as empty.
        /// </summary>
        private static string BracketValue(string value)
        {
            return "[" + (value ?? "").Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Builds a new master-database store on _sqlServerName with the given credentials on every
        /// call; nothing is cached between calls.
        /// </summary>
        private VNDataStore GetMasterDB(string saLogon, string saPassword)
        {
            DataStoreInfo dsInfo = new DataStoreInfo();
            dsInfo.DSType = VNDataStore.DataStoreType.cenOther;
            dsInfo.Location = _sqlServerName;
            dsInfo.Name = "master";
            dsInfo.Provider = VNDataStore.DataStoreProvider.cenSQLServer;
            dsInfo.Username = saLogon;
            dsInfo.Password = saPassword;

            VNDataStore ds = new VNDataStore(dsInfo);
            return ds;
        }

        /// <summary>
        /// Any key other than VZ_ENC_KEY returns an empty string.
        /// </summary>
        public static string GetVZP(string key)
        {
            string vzp = "";
            try
            {
                if (key == VZ_ENC_KEY)
                {
                    vzp = "<PASSWORD>";
                }
            }
            catch (System.Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return vzp;
        }

        /// <summary>
        /// Same key check as GetVZP: a different key returns an empty string.
        /// </summary>
        public static string GetVZU(string key)
        {
            string vzu = "";
            try
            {
                if (key == VZ_ENC_KEY)
                {
                    vzu = "appservicelogin";
                }
            }
            catch (System.Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return vzu;
        }

        public bool AddUserToSysAdmins(string logonToAdd, string saLogon, string saPassword)
        {
            bool success = false;
            try
            {
                // sp_addsrvrolemember puts the login in the sysadmin fixed server role, which
                // gives it full control of the instance.
                string sql = "sp_addsrvrolemember " + BracketValue(logonToAdd) + ", 'sysadmin'";
                VNDataStore ds = GetMasterDB(saLogon, saPassword);
                ds.ExecuteNonQuery(sql, 0);
                success = true;
            }
            catch (System.Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return success;
        }
    }
}
