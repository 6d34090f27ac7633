using System;
using System.IO;
using CyneZo;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using MqCenCore;

namespace Tests
{
    /// <summary>
    /// A fresh SQL Server for a test: a new folder of the stand-in, which makes a database on first use.
    /// </summary>
    internal static class TestServer
    {
        public static string NewFolder()
        {
            return Path.Combine(Path.GetTempPath(), "mq-tests", Guid.NewGuid().ToString("N"));
        }

        /// <summary>
        /// Writes a session file naming the definitions database MqDef on the server (and the users
        /// database MqUsers when withUsers is set, the licence database Licenses_mdb when withLicense
        /// is), and a service logon info file for it, in the server's folder; MQ_LOGON_INFO_FILE points
        /// at it. Returns the logon info file's path.
        /// </summary>
        public static string WriteLogonInfo(string server, bool withUsers = false, bool withLicense = false)
        {
            Directory.CreateDirectory(server);
            File.WriteAllText(Path.Combine(server, "Session.txt"), "# data stores\ncenDef=Data Source=" + server + ";Initial Catalog=MqDef\n" +
                (withUsers ? "cenUsers=Data Source=" + server + ";Initial Catalog=MqUsers\n" : "") +
                (withLicense ? "License=Data Source=" + server + ";Initial Catalog=Licenses_mdb\n" : ""));
            string logonInfo = Path.Combine(server, "ServiceLogonInfo.txt");
            File.WriteAllText(logonInfo, "User=Administrator\nCenSessionFile=Session.txt\n");
            Environment.SetEnvironmentVariable("MQ_LOGON_INFO_FILE", logonInfo);
            return logonInfo;
        }

        /// <summary>
        /// Sets up a fresh server with the users database and the projects (rows of tblProjects:
        /// "(nID, tName, nTemplateID, tDatabase, tMainDataTable), ..."), logs in its folder, and
        /// opens a trusted session on it.
        /// </summary>
        public static MqCensusSessionCore OpenSession(string server, string projects)
        {
            WriteLogonInfo(server, true);
            Environment.SetEnvironmentVariable("MQ_LOG_FOLDER", Path.Combine(server, "logs"));
            if (!SetUp.TryGetValue(projects, out string setUp))
            {
                new ApplicationSetup().Setup(new SetupParams());
                Store(server, "MqDef", VNDataStore.DataStoreType.cenDef).ExecuteNonQuery("INSERT INTO [tblProjects] ([nID], [tName], [nTemplateID], [tDatabase], [tMainDataTable]) VALUES " + projects);
                new ApplicationSetup().Setup(new SetupParams());
                SetUp[projects] = setUp = NewFolder();
                CopyDatabases(server, setUp);
            }
            else
            {
                CopyDatabases(setUp, server);
            }
            MqCensusSessionCore session = new MqCensusSessionCore();
            VNLogonInfoFile info = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
            Assert.IsTrue(session.OpenTrustedSession(info.User, info.CenSessionFile, "TRUSTED_SESSION_KEY_PLACEHOLDER"));
            return session;
        }

        /// <summary>
        /// The servers already set up for the projects of a session, copied for each test that asks
        /// for the same projects again.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> SetUp = new System.Collections.Generic.Dictionary<string, string>();

        private static void CopyDatabases(string from, string to)
        {
            // A connection that was not closed holds its database's -shm and -wal files until it is
            // finalized: done first, so that no file goes while it is copied.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from, "*.db*"))
            {
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
            }
        }

        /// <summary>
        /// Adds a record with the values (field, value, field, value, ...) to the project; its ID.
        /// </summary>
        public static int Add(VNProject project, params object[] fieldsAndValues)
        {
            FieldValueCollection values = project.FieldValuesToSave();
            for (int i = 0; i < fieldsAndValues.Length; i += 2)
            {
                values.Add((DeclaredDtsField)fieldsAndValues[i], fieldsAndValues[i + 1]);
            }
            int id = project.Records.Create(values);
            Assert.IsTrue(id > 0);
            return id;
        }

        public static VNDataStore Store(string server, string database, VNDataStore.DataStoreType type)
        {
            return new VNDataStore(new DataStoreInfo { DSType = type, Location = server, Name = database, Provider = VNDataStore.DataStoreProvider.cenSQLServer });
        }
    }
}
