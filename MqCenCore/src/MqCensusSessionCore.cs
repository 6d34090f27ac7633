using System;
using System.Collections.Generic;
using System.Data.Common;
using CyneZo;
using MqCenX20;
using MqDBTools404;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// A session of the program: the data stores named by the session file, the settings and the
    /// projects. The session file holds a "DataStoreType=connection string" line for each data store:
    /// <code>
    /// cenDef=Data Source=/srv/program/sql;Initial Catalog=MqDef
    /// cenUsers=Data Source=/srv/program/sql;Initial Catalog=MqUsers
    /// License=Data Source=/srv/program/sql;Initial Catalog=Licenses_mdb
    /// </code>
    /// </summary>
    public class MqCensusSessionCore
    {
        private string _userName = "";
        private ConfigurationItemManager _settings;
        private IMqCenApp _app;
        private AssetTypeCollection _assetTypes;
        private AssetCollection _assets;
        private VIZOREdition _edition;

        public MqCensusSessionCore()
        {
        }

        /// <summary>
        /// A session over the data stores of the desktop application.
        /// </summary>
        public MqCensusSessionCore(IMqCenApp app)
        {
            object[] keys = (object[])app.DataStores.Keys();
            object[] stores = (object[])app.DataStores.ItemsArray();
            for (int i = 0; i < keys.Length; i++)
            {
                DataStores.Add(new VNDataStore((CMqDataStore)stores[i]) { DSType = (VNDataStore.DataStoreType)(int)keys[i] });
            }
            _app = app;
            Projects = new VNProjectCollection(this);
        }

        public VNDataStoreCollection DataStores { get; private set; } = new VNDataStoreCollection();
        public VNProjectCollection Projects { get; private set; }

        public ConfigurationItemManager Settings => _settings ?? (_settings = new ConfigurationItemManager(this));

        /// <summary>
        /// The application the session is seen as by the desktop parts: the one it was opened for, or
        /// else one of its own.
        /// </summary>
        public IMqCenApp CenSessionApp => _app ?? (_app = new CMqCenApp(this));

        public UserAccountCollection UserAccounts => new UserAccountCollection(this);
        public UserGroupCollection UserGroups => new UserGroupCollection(this);
        public AssetCollection AssetCollection => _assets ?? (_assets = new AssetCollection(this));
        public AssetTypeCollection AssetTypes => _assetTypes ?? (_assetTypes = new AssetTypeCollection(this));
        public OrganizationCollection Organizations => new OrganizationCollection(this);
        public VNLocationCollection Locations => new VNLocationCollection(this);
        public VIZOREdition Edition => _edition ?? (_edition = VIZOREdition.Load(this));

        /// <summary>
        /// The configuration items (settings, scheduled tasks, import rules).
        /// </summary>
        public ConfigurationItemManager ConfigurationItems => Settings;

        /// <summary>
        /// Whether it is now within the working hours of maintenance (WorkingHours.Maintenance), when
        /// the services leave the heavier work for later and keep their load on other systems low.
        /// </summary>
        public bool IsWorkingTime => new WorkingHours(WorkingHours.Type.Maintenance).IsNowWorkingTime();

        /// <summary>
        /// The server's folder (see BRAVOVIOInstallationPaths.ServerFolder).
        /// </summary>
        public string ServerLocation => BRAVOVIOInstallationPaths.ServerFolder();

        /// <summary>
        /// Opens a session for a trusted caller, a service or a server part of the program, without a
        /// password: the caller passes its trusted code. Gives false, with the reason logged, when the
        /// session file can't be read, names no definitions data store, or that database can't be
        /// reached or read.
        /// </summary>
        public bool OpenTrustedSession(string user, string sessionFile, string trustedCode)
        {
            CloseSession();
            if (string.IsNullOrEmpty(trustedCode))
            {
                MqEventLog.LogWarning("A trusted session needs the caller's trusted code.");
                return false;
            }
            try
            {
                VNDataStoreCollection dataStores = ReadDataStores(sessionFile);
                VNDataStore def = dataStores.Get(VNDataStore.DataStoreType.cenDef);
                if (def == null || !def.TestConnection())
                {
                    MqEventLog.LogWarning("No session opened for " + user + ": the session file " + sessionFile + " names no definitions data store that can be reached.");
                    return false;
                }
                DataStores = dataStores;
                _userName = user ?? "";
                Projects = new VNProjectCollection(this);
                MqEventLog.LogInformation("Opened a trusted session for " + _userName + " in " + def.DatabaseFullName, MqEventLog.EventLogLevel.Debug);
                return true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                CloseSession();
                return false;
            }
        }

        /// <summary>
        /// The data stores a session file names; lines whose name is no DataStoreType are left out.
        /// </summary>
        public static VNDataStoreCollection ReadDataStores(string sessionFile)
        {
            VNDataStoreCollection dataStores = new VNDataStoreCollection();
            foreach (KeyValuePair<string, string> store in VNLogonInfoFile.ReadValues(sessionFile))
            {
                if (Enum.TryParse(store.Key, true, out VNDataStore.DataStoreType type))
                {
                    DbConnectionStringBuilder builder = new DbConnectionStringBuilder { ConnectionString = store.Value };
                    if (!builder.TryGetValue("Initial Catalog", out object database))
                    {
                        builder.TryGetValue("Database", out database);
                    }
                    dataStores.Add(new VNDataStore(store.Value, Convert.ToString(database)) { DSType = type });
                }
            }
            return dataStores;
        }

        public void CloseSession()
        {
            DataStores = new VNDataStoreCollection();
            Projects = null;
            _settings = null;
            _app = null;
            _assetTypes = null;
            _assets = null;
            _edition = null;
        }

        public string GetUserName()
        {
            return _userName;
        }

        /// <summary>
        /// The features that the session's user may use.
        /// </summary>
        public FeatureCollection Features => new FeatureCollection(this);

        /// <summary>
        /// The address the installation's web parts are reached at (the setting PublicURL), ending in /.
        /// </summary>
        public string PublicURL()
        {
            string url = Settings.GetSettingValue(ConfigurationItemManager.Setting.PublicURL);
            return url == "" || url.EndsWith("/") ? url : url + "/";
        }

        /// <summary>
        /// The session's data store of that type. Without its own, the settings data store is the
        /// definitions data store and the groups data store the users data store.
        /// </summary>
        public VNDataStore DataStore(VNDataStore.DataStoreType type)
        {
            VNDataStore ds = DataStores.Get(type);
            if (ds == null && type == VNDataStore.DataStoreType.VN_GLOBAL_AND_PROJECTS_SETTINGS_DATASTORE)
            {
                ds = DataStores.Get(VNDataStore.DataStoreType.cenDef);
            }
            if (ds == null && type == VNDataStore.DataStoreType.Groups)
            {
                ds = DataStores.Get(VNDataStore.DataStoreType.cenUsers);
            }
            return ds;
        }

        public VNDataStore GetUsersDataStore()
        {
            return DataStore(VNDataStore.DataStoreType.cenUsers);
        }

        /// <summary>
        /// The project with that ID; without useCache it is read again from the database. Null when
        /// there is none.
        /// </summary>
        public VNProject OpenProject(int projectID, bool useCache = true)
        {
            return useCache ? Projects?.Get(projectID) : VNProjectCollection.Load(this, projectID, null);
        }

        public VNProject OpenProject(VNProject.VNProjects project)
        {
            return Projects?.Get((int)project);
        }

        public VNProject OpenProject(VNProject.ProjTemplate template)
        {
            return Projects?.Get(template);
        }

        public VNProject OpenProject(string project, bool useCache = true)
        {
            return int.TryParse(project, out int projectID) ? OpenProject(projectID, useCache)
                : useCache ? Projects?.Get(project) : VNProjectCollection.Load(this, 0, project);
        }
    }
}
