using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// A logon of a web part: a row of tblLogon in the licence database, which gives the session
    /// token (Token) to the user who logged on (LogonName). A logon not renewed within
    /// SESSION_TIMEOUT_MINUTES (UpdateTimestamp) has expired.
    /// </summary>
    public class LogonInfo
    {
        public const string TBL_LOGON = "tblLogon";
        public const string FLD_ID = "nID";
        public const string FLD_LOGON_NAME = "tLogonName";
        public const string FLD_TOKEN = "tToken";
        public const string FLD_TIME_LOGGED_IN = "dTimeLoggedIn";

        /// <summary>
        /// The code that the program's own services and web parts open trusted sessions with.
        /// </summary>
        public const string TRUSTED_CODE = "TRUSTED_SESSION_KEY_PLACEHOLDER";
        public const int SESSION_TIMEOUT_MINUTES = 20;

        public int ID { get; set; }
        public string LogonName { get; set; } = "";
        public string Token { get; set; } = "";
        public DateTime TimeLoggedIn { get; set; }

        /// <summary>
        /// The licence database the logon was read from.
        /// </summary>
        public VNDataStore DataStore { get; set; }

        /// <summary>
        /// Logons last renewed before this time have expired.
        /// </summary>
        public static DateTime GetExpiredTimestamp()
        {
            return DateTime.Now.AddMinutes(-SESSION_TIMEOUT_MINUTES);
        }

        public bool IsExpired => TimeLoggedIn < GetExpiredTimestamp();

        /// <summary>
        /// Deletes the logon: its token no longer opens a session.
        /// </summary>
        public bool Remove()
        {
            return DataStore.ExecuteNonQuery("DELETE FROM [" + TBL_LOGON + "] WHERE [" + FLD_ID + "] = @p0", -1, ID) > 0;
        }

        internal static LogonInfo FromRow(DataRow row, VNDataStore licDB)
        {
            return new LogonInfo
            {
                ID = VNDataRow.GetL(row, FLD_ID),
                LogonName = VNDataRow.Get(row, FLD_LOGON_NAME),
                Token = VNDataRow.Get(row, FLD_TOKEN),
                TimeLoggedIn = VNDataRow.GetD(row, FLD_TIME_LOGGED_IN),
                DataStore = licDB
            };
        }
    }

    /// <summary>
    /// A session of a web user, as its logon row in the licence database.
    /// </summary>
    public class ViewSession
    {
        public static class DtsFields
        {
            public const string TimeLoggedIn = LogonInfo.FLD_TIME_LOGGED_IN;
        }

        public ViewSession(LogonInfo logon)
        {
            Logon = logon;
        }

        public LogonInfo Logon { get; }
    }

    /// <summary>
    /// The logons of the web parts in the licence database (tblLogon): logging on gives a session
    /// token, a session's timestamp is renewed while it is used, and expired ones are removed.
    /// </summary>
    public class ViewSessionMgr
    {
        /// <summary>
        /// The global variable holding the licence database's connection string, set when a web part
        /// starts.
        /// </summary>
        public const string LIC_CON_STR = "LicConStr";
        public const string LIC_DB_NAME = "Licenses_mdb";

        private readonly VNDataStore _licDB;

        public ViewSessionMgr()
        {
        }

        /// <summary>
        /// The logons of the session's licence data store.
        /// </summary>
        public ViewSessionMgr(MqCensusSessionCore session)
        {
            _licDB = session.DataStore(VNDataStore.DataStoreType.License);
        }

        /// <summary>
        /// The licence database named by the global variable LicConStr; null when it isn't set.
        /// </summary>
        public static VNDataStore GetLicenseDataStore()
        {
            string licConStr = GlobalVariables.Get(LIC_CON_STR);
            return string.IsNullOrEmpty(licConStr) ? null : new VNDataStore(licConStr, LIC_DB_NAME);
        }

        /// <summary>
        /// Logs the user on: the logon with the token (when the info has one and it is in the
        /// database) is given to him and renewed, else a logon with a new token is added. The info
        /// gets the logon's ID and token. False, with the error logged, when the database can't be
        /// written.
        /// </summary>
        public bool Logon(VNDataStore licDB, LogonInfo logonInfo)
        {
            try
            {
                LogonInfo existing = string.IsNullOrEmpty(logonInfo.Token) ? null : Get(licDB, logonInfo.Token);
                if (existing != null)
                {
                    licDB.ExecuteNonQuery("UPDATE [" + LogonInfo.TBL_LOGON + "] SET [" + LogonInfo.FLD_LOGON_NAME + "] = @p0, [" + LogonInfo.FLD_TIME_LOGGED_IN + "] = @p1 WHERE [" +
                        LogonInfo.FLD_ID + "] = @p2", -1, logonInfo.LogonName ?? "", DateTime.Now, existing.ID);
                }
                else
                {
                    logonInfo.Token = Guid.NewGuid().ToString("N");
                    licDB.ExecuteNonQuery("INSERT INTO [" + LogonInfo.TBL_LOGON + "] ([" + LogonInfo.FLD_LOGON_NAME + "], [" + LogonInfo.FLD_TOKEN + "], [" + LogonInfo.FLD_TIME_LOGGED_IN +
                        "]) VALUES (@p0, @p1, @p2)", -1, logonInfo.LogonName ?? "", logonInfo.Token, DateTime.Now);
                    existing = Get(licDB, logonInfo.Token);
                }
                logonInfo.ID = existing.ID;
                logonInfo.DataStore = licDB;
                return true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return false;
            }
        }

        /// <summary>
        /// Renews the logon with the info's ID; false when there is none.
        /// </summary>
        public bool UpdateTimestamp(VNDataStore licDB, LogonInfo logonInfo)
        {
            return licDB.ExecuteNonQuery("UPDATE [" + LogonInfo.TBL_LOGON + "] SET [" + LogonInfo.FLD_TIME_LOGGED_IN + "] = @p0 WHERE [" + LogonInfo.FLD_ID + "] = @p1", -1,
                DateTime.Now, logonInfo.ID) > 0;
        }

        /// <summary>
        /// The logon with the token, null when there is none.
        /// </summary>
        public static LogonInfo Get(VNDataStore licDB, string token)
        {
            DataTable table = licDB.ExecuteQuery("SELECT * FROM [" + LogonInfo.TBL_LOGON + "] WHERE [" + LogonInfo.FLD_TOKEN + "] = @p0", token ?? "").Tables[0];
            return table.Rows.Count == 0 ? null : LogonInfo.FromRow(table.Rows[0], licDB);
        }

        /// <summary>
        /// The sessions of the logons meeting the condition (a WHERE condition on tblLogon's columns).
        /// </summary>
        public List<ViewSession> Load(string where)
        {
            string sql = "SELECT * FROM [" + LogonInfo.TBL_LOGON + "]" + (string.IsNullOrWhiteSpace(where) ? "" : " WHERE " + where);
            return _licDB.ExecuteQuery(sql).Tables[0].Rows.Cast<DataRow>().Select(row => new ViewSession(LogonInfo.FromRow(row, _licDB))).ToList();
        }
    }
}
