using System.Collections.Generic;
using System.Data;
using CyneZo;
using MqCenX20;

namespace MqCenCore
{
    /// <summary>
    /// A project (a row of tblProjects): its records live in the table MainDataTable of its own
    /// database, on the server of the definitions database, with its fields in tblDtsFields there.
    /// </summary>
    public class VNProject
    {
        public const string DEFAULT_MAIN_DATA_TABLE = "tblDts";

        /// <summary>
        /// The template a project was made from (nTemplateID). Names that callers use for the same
        /// template share its value.
        /// </summary>
        public enum ProjTemplate
        {
            Assets = 1, ASSETS = 1, ptAssets = 1, AssetsProj = 1, Resources = 1, TEMPL_VND_ASSETS_MAIN = 1, AssetTeacherDevice = 1, AssetsGOOGLE = 1, GoogleAssets = 1,
            Users = 2, User = 2, USER = 2, UserAccounts = 2,
            Configurations = 3, ConfigurationItems = 3, ConfigurationItem = 3,
            ImportConfigurationV2 = 3, ImportConfigurations = 3, IMPORT_RULES = 3, Connectors = 3, Oauth2Token = 3,
            HelpDesk = 4, HelpDeskTickets = 4,
            Action = 5, ActionsProject = 5, TEMPL_VND_MAIN_WORKFLOWS = 5, RequestsProj = 5,
            ConfigurationSetup = 9,
            CMActions = 12,
            Transactions = 18,
            SWInventory = 19,
            People = 20,
            PROJ_SBI = 21,
            MailServices = 22,
            Locations = 23,
            HardwareAssetManagement = 24,
            AssetManagement = 1,
            ExternalDataExchange = 26,
            EmployeeManager = 27,
            ENTRA_DEVICE = 28,
            DTSFile = 29,
            COMPUTER = 30,
            AzureAD_RecentUsers = 31,
            AuEmployeesAzure = 32,
            ActionsForGoogleAssetsWarning = 34
        }

        /// <summary>
        /// The IDs of the standard projects of an installation.
        /// </summary>
        public enum VNProjects
        {
            AssetManGeneric = 1,
            EMPLOYEE_MANAGER = 27
        }

        /// <summary>
        /// What a project is serviced for, named in its row of tblProjects (tFeatures, names separated
        /// by ';'): IntegrationOutgoingEmail, its mailboxes are read into its records; Mailman, the mail
        /// it queues is sent.
        /// </summary>
        public enum ProjectFeature
        {
            IntegrationOutgoingEmail,
            Mailman
        }

        /// <summary>
        /// The data store roles that mean the project's own database.
        /// </summary>
        public static readonly VNDataStore.DataStoreType[] ProjectDataStoreTypes =
        {
            VNDataStore.DataStoreType.Records, VNDataStore.DataStoreType.VNDB, VNDataStore.DataStoreType.SQL,
            VNDataStore.DataStoreType.MSSQLQuariria, VNDataStore.DataStoreType.UserData, VNDataStore.DataStoreType.Action,
            VNDataStore.DataStoreType.ActionsDataRecords, VNDataStore.DataStoreType.VN_PROJ_WORKFLOW_DATASTORE
        };

        private VNDataStoreCollection _dataStores;
        private FieldCollection _fields;
        private CMqProject _mqProject;
        private List<WebView> _webViews;
        private DtsHistoryManager _historyManager;
        private DefaultValuesGenerator _defaultValuesGenerator;

        public VNProject(MqCensusSessionCore session, VNDataRow row)
        {
            Session = session;
            ID = row.GetL("nID");
            Name = row.Get("tName");
            TemplateID = (ProjTemplate)row.GetL("nTemplateID");
            DatabaseName = row.Get("tDatabase");
            MainDataTable = row.Get("tMainDataTable") == "" ? DEFAULT_MAIN_DATA_TABLE : row.Get("tMainDataTable");
            Records = new DtsRecordCollection(this);
            ListLayouts = new ListLayoutCollection(this);
            Queries = new VNQueryCollection(this);
            Features = row.Get("tFeatures");
        }

        public string Features { get; }

        public bool SupportsFeature(ProjectFeature feature)
        {
            return new MultiChoiceValues(Features).Values.Exists(f => string.Equals(f, feature.ToString(), System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The folder for the files the program takes out of the project's data while it works on them
        /// (such as a mail's attachments), under this machine's temporary folder; it may not exist.
        /// </summary>
        public string DataFilesTempLocation => System.IO.Path.Combine(System.IO.Path.GetTempPath(), "MqDataFiles", DatabaseName);

        public MqCensusSessionCore Session { get; }
        public int ID { get; }
        public string Name { get; }
        public ProjTemplate TemplateID { get; }
        public string DatabaseName { get; }
        public string MainDataTable { get; }
        public DtsRecordCollection Records { get; }
        public ListLayoutCollection ListLayouts { get; }
        public VNQueryCollection Queries { get; }
        public DtsHistoryManager HistoryManager => _historyManager ?? (_historyManager = new DtsHistoryManager(this));
        public DefaultValuesGenerator DefaultValuesGenerator => _defaultValuesGenerator ?? (_defaultValuesGenerator = new DefaultValuesGenerator(this));

        /// <summary>
        /// The session's data stores, with the project's own database in its roles.
        /// </summary>
        public VNDataStoreCollection VNDataStores
        {
            get
            {
                if (_dataStores == null)
                {
                    VNDataStoreCollection stores = new VNDataStoreCollection();
                    foreach (VNDataStore.DataStoreType type in System.Enum.GetValues(typeof(VNDataStore.DataStoreType)))
                    {
                        VNDataStore ds = Session.DataStore(type);
                        if (ds != null)
                        {
                            stores.Add(ds.DSType == type ? ds : new VNDataStore(ds.ConnectionString, ds.DatabaseName) { DSType = type });
                        }
                    }
                    VNDataStore def = Session.DataStore(VNDataStore.DataStoreType.cenDef);
                    foreach (VNDataStore.DataStoreType type in ProjectDataStoreTypes)
                    {
                        stores.Add(new VNDataStore(def.ConnectionString, DatabaseName) { DSType = type });
                    }
                    _dataStores = stores;
                }
                return _dataStores;
            }
        }

        public VNDataStore DataStore(VNDataStore.DataStoreType type)
        {
            return VNDataStores.Get(type);
        }

        public FieldCollection Fields
        {
            get
            {
                if (_fields == null)
                {
                    _fields = new FieldCollection(DataStore(VNDataStore.DataStoreType.Records), MainDataTable);
                    _fields.List.ForEach(f => f.DataStores = VNDataStores);
                }
                return _fields;
            }
        }

        /// <summary>
        /// The project as the desktop host sees it.
        /// </summary>
        public CMqProject MqProject => _mqProject ?? (_mqProject = new CMqProject(this));

        /// <summary>
        /// The project's web views, read once for the session.
        /// </summary>
        public IEnumerable<WebView> WebViews => _webViews ?? (_webViews = WebView.Load(this));

        /// <summary>
        /// The field of the records' ID (nID).
        /// </summary>
        public Field GetIDField()
        {
            return Fields.GetFirstField(DtsRecordCollection.FLD_ID) ?? new Field { ID = 1, Name = DtsRecordCollection.FLD_ID, Caption = "ID", Table = MainDataTable };
        }

        /// <summary>
        /// Lets go of what the project has read (its fields and data stores); they are read again
        /// when next used.
        /// </summary>
        public void Close()
        {
            _fields = null;
            _dataStores = null;
        }

        /// <summary>
        /// Makes sure the project's fields are read.
        /// </summary>
        public void Open()
        {
            _ = Fields;
        }

        /// <summary>
        /// Reads the project's fields again, after fields were added.
        /// </summary>
        public void Reload()
        {
            _fields = null;
            Open();
        }

        public FieldValueCollection FieldValuesToSave()
        {
            return new FieldValueCollection(this);
        }

        public DataSet ExecuteQuery(string sql)
        {
            return DataStore(VNDataStore.DataStoreType.Records).ExecuteQuery(sql);
        }

        public DataSet ExecuteQuery(SQLStatementBuilder sql)
        {
            return DataStore(VNDataStore.DataStoreType.Records).ExecuteQuery(sql);
        }

        public int ExecuteNonQuery(SQLStatementBuilder sql)
        {
            return DataStore(VNDataStore.DataStoreType.Records).ExecuteNonQuery(sql);
        }

        public object ExecuteScalar(string sql)
        {
            return DataStore(VNDataStore.DataStoreType.Records).ExecuteScalar(sql);
        }
    }
}
