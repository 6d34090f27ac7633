using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MqCenCore;
using MqUtilsNET;
using CyneZo;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using RecordImporter;
using MqHRITActionExec;

namespace RalmeVik
{
    /// <summary>
    /// Runs one pass of every job on a single trusted session, opened at the start of the pass and
    /// closed at the end.
    /// </summary>
    public class ServiceTasksExecuter
    {
        /// <summary>
        /// Static so the guard spans executer instances, since each timer tick creates a new one.
        /// It is not synchronised; stopping the timer during a pass is what mainly keeps passes
        /// apart.
        /// </summary>
        static bool _isRunning = false;
        /// <summary>
        /// This is the main method of the executer. We run all tasks from here by calling a method for each of them.
        /// </summary>
        public void ExecuteAll()
        {
            try
            {
                if (!_isRunning)
                {
                    // Cleared after the pass or in the catch below. If it stayed true, every later
                    // pass would be skipped.
                    _isRunning = true;

                    MqEventLog.LogInformation("Start ExecuteAll. Running Application Setup Tasks");
                    // Runs before logon, so it happens even when the trusted session cannot be
                    // opened.
                    RunApplicationSetupTasks();

                    //Open the logon information file.
                    MqCensusSessionCore session = new MqCensusSessionCore();
                    VNLogonInfoFile openInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());

                    // If the trusted logon fails, every job is skipped for this pass, but the
                    // session is still closed below. A step with no try/catch of its own ends the
                    // remaining steps of the pass when it throws.
                    if (session.OpenTrustedSession(openInfo.User, openInfo.CenSessionFile, LogonInfo.TRUSTED_CODE))
                    {
                        //Remove Expired Sessions
                        MqEventLog.LogInformation("Removing Expired Logon Entries");
                        // Runs on every pass, inside and outside working time.
                        RemoveExpiredLogonEntries(session);

                        // Outside working time only. Each import catches its own errors, so one
                        // failing source does not stop the next.
                        if (!session.IsWorkingTime)
                        {
                            //Import from OneRoster
                            MqEventLog.LogInformation("Importing from OneRoster");
                            ImportOneRosterUsers(session);
                            ImportPowerSchoolUsers(session);
                            ImportJAMF(session);
                            ImportExcelUsers();
                            ImportExcelAssets();

                            //Run SCCM Imports
                            MqEventLog.LogInformation("Running the SCCM Imports");
                            BaseExtConnectorManager.ExecuteImportTasks<SCCMConnectorManager>(session);

                            //Run Discovery Imports
                            MqEventLog.LogInformation("Running the Northwind Discovery Imports");
                            BaseExtConnectorManager.ExecuteImportTasks<VecDiscoveryConnectorManager>(session);

                            //Run SolarWinds Imports
                            MqEventLog.LogInformation("Running the SolarWinds Imports");
                            BaseExtConnectorManager.ExecuteImportTasks<SolarWindsConnectorManager>(session);
                        }

                        //Asset Maintenance, the asset related logic is here to be able to call methods from other modules.
                        MqEventLog.LogInformation("Running the Asset Maintenance Tasks");
                        // Runs every pass. The cost, reconciliation and warranty steps inside it
                        // are limited to outside working time, and depreciation follows its own
                        // schedule.
                        AssetsMaintenance(session);

                        //Run cross projects tasks
                        MqEventLog.LogInformation("Running Cross Project Tasks");
                        CrossProjectTasks(session);

                        //Refresh Tokens
                        MqEventLog.LogInformation("Refreshing Oauth2 Tokens");
                        RefreshOauth2Token(session);

                        //Import Locations (Schools)
                        MqEventLog.LogInformation("Importing Locations");
                        session.Locations.Import();

                        //Run the charge importer
                        MqEventLog.LogInformation("Importing Charges");
                        ImportCharges(session);

                        // Fetched once and shared by the two scheduled tasks below.
                        VNProject connectorsProject = session.Projects.Get(VNProject.ProjTemplate.Connectors);

                        if (!session.IsWorkingTime)
                        {
                            //Remove Sample Data
                            MqEventLog.LogInformation("Removing Sample Data");
                            // Outside working time only, and then only when removal has been
                            // requested.
                            RemoveSampleData(session);
                        }

                        //Execute Asset Lifecycle Actions
                        ScheduledTask lifeCycleActionsST = new ScheduledTask(connectorsProject, ConfigurationItem.RecordIDs.LifeCycleActionsExec_Task);
                        lifeCycleActionsST.SetEnabledFromInterval();
                        lifeCycleActionsST.ExecuteIfTimeToRun(ExecuteAssetLifeCycleActions);

                        //Execute SWDisc
                        ScheduledTask exeSWDiscST = new ScheduledTask(connectorsProject, ConfigurationItem.RecordIDs.ExeSWDisc);
                        exeSWDiscST.SetEnabledFromInterval();
                        exeSWDiscST.ExecuteIfTimeToRun(ExecuteSWDisc);
  
                        //Automatic Generation of Web Views
                        MqEventLog.LogInformation("Auto Generating Web Views");
                        WebViewGenerator webViewGenerator = new WebViewGenerator(session);
                        webViewGenerator.GeneratePending();

                        MqEventLog.LogInformation("Running the User Maintenance Tasks");
                        UserMaintenanceTasks(session);
                    }
                    // Closed whether or not the logon succeeded.
                    session.CloseSession();
                    _isRunning = false;
                    MqEventLog.LogInformation("End ExecuteAll", MqEventLog.EventLogLevel.Debug);
                }
                else
                {
                    MqEventLog.LogInformation("RalmeVik - Not running this time since it's already running", MqEventLog.EventLogLevel.Debug);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                // Clearing the guard lets the next tick start a fresh pass after a failure.
                _isRunning = false;
            }
        }

        /// <summary>
        /// This method allow us to refresh every token that needs one, with just one method call
        /// </summary>
        /// <param name="session"></param>
        void RefreshOauth2Token(MqCensusSessionCore session)
        {
            // Selects connector configuration records whose RefreshToken field is not null; one
            // Oauth2 object is built per record.
            SQLStatementBuilder stmt = new SQLStatementBuilder();
            stmt.AddCondition_IsNotNull(ConfigurationItem.DtsFields.RefreshToken);
            VNProject project = session.Projects.Get(VNProject.ProjTemplate.Connectors);
            int[] IDs = project.Records.GetIDs(stmt);
            // Null or empty means no record has a refresh token, so nothing runs.
            if(IDs != null && IDs.Length > 0)
            {
                foreach(int confID in IDs)
                {
                    // No try/catch here: one record that throws skips the remaining records and
                    // the later steps of the pass.
                    Oauth2 oauth2 = new Oauth2(confID, session, true);
                }
            }
        }

        /// <summary>
        /// This method create a new Process object and runs ApplicationSetup methods
        /// </summary>
        private void RunApplicationSetupTasks()
        {
            try
            {
                ApplicationSetup setup = new ApplicationSetup();
                SetupParams param = new SetupParams()
                        {
                            ExecutedFromDailyTask = true,
                            IgnoreWorkingTime = false
                        };

                // Failures are logged and the pass continues.
                setup.Setup(param);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// This method import the users from PowerSchool (one way integration)
        /// </summary>
        /// <param name="session"></param>
        private void ImportPowerSchoolUsers(MqCensusSessionCore session)
        {
            try
            {
                PowerSchoolConnector psc = new PowerSchoolConnector();
                psc.ImportUsers(session);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// This method import the users from OneRoster (one way integration)
        /// </summary>
        /// <param name="session"></param>
        private void ImportOneRosterUsers(MqCensusSessionCore session)
        {
            try
            {
                OneRosterConnector orc = new OneRosterConnector();
                // Failures are logged and the connector imports still run.
                orc.ImportUsers(session);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// This method allows to import users from Excel Files, It creates a new session on the background to avoid 
        /// overload of transactions on the database.
        /// </summary>
        private void ImportExcelUsers()
        {
            try
            {
                // The task is not awaited. The try/catch covers only starting it, so exceptions
                // inside the task are not logged here. The task uses its own session and closes
                // it.
                Task.Run(() => {
                    //Open the logon information file.
                    MqCensusSessionCore session = new MqCensusSessionCore();
                    VNLogonInfoFile openInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());

                    if (session.OpenTrustedSession(openInfo.User, openInfo.CenSessionFile, LogonInfo.TRUSTED_CODE))
                    {
                        //Run the excel manager to import all files under the path specified in OrganizationImportLocation
                        ExcelImporter excelImporter = new ExcelImporter(session);
                        excelImporter.ImportUsers();
                    }
                    // Closed even when the logon failed.
                    session.CloseSession();
                });
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// This method allows to import assets from Excel Files, It creates a new session on the background to avoid 
        /// overload of transactions on the database.
        /// </summary>
        private void ImportExcelAssets()
        {
            try
            {
                // Same pattern as the user import: the task is not awaited, it uses a separate
                // session, and exceptions inside it are not caught here.
                Task.Run(() => {
                    //Open the logon information file.
                    MqCensusSessionCore session = new MqCensusSessionCore();
                    VNLogonInfoFile openInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());

                    if (session.OpenTrustedSession(openInfo.User, openInfo.CenSessionFile, LogonInfo.TRUSTED_CODE))
                    {
                        //Run the excel manager to import all files under the path specified in OrganizationImportLocation
                        ExcelImporter excelImporter = new ExcelImporter(session);
                        excelImporter.ImportAssets();
                    }
                    session.CloseSession();
                });
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        private void ImportJAMF(MqCensusSessionCore session)
        {
            try
            {
                JAMFImporter jamfImporter = new JAMFImporter(session);
                if (jamfImporter.IsEnabled)
                {
                    jamfImporter.SyncAll(false);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Import charges from external sources, the import will run based on the interval specified on the Settings Project
        /// </summary>
        /// <param name="session"></param>
        private void ImportCharges(MqCensusSessionCore session)
        {
            MoneyTransactionImporter mti = new MoneyTransactionImporter(session);
            ScheduledTask runImport = session.Settings.GetScheduledTask(ConfigurationItem.RecordIDs.MoneyTransactionsImport);

            // No try/catch: an import failure propagates to ExecuteAll and skips the rest of the
            // pass.
            if (runImport.IsTimeToRun())
            {
                mti.Import();
            }
        }

        /// <summary>
        /// This method is created to call all the methods that needs to work between several projects, to organize the code and avoid
        /// duplicated code.
        /// </summary>
        /// <param name="session"></param>
        private void CrossProjectTasks(MqCensusSessionCore session)
        {
            //Money Receipts Monitor
            CreateMoneyTransactions(session);
        }

        /// <summary>
        /// This method create money transactions (receipts) for repairs with money items marked as completed based upon
        /// logic by default they are created
        /// </summary>
        /// <param name="session"></param>
        private void CreateMoneyTransactions(MqCensusSessionCore session)
        {
            try
            {
                // A null session does nothing.
                if (session != null)
                {
                    MoneyTransactionMonitor monitor = new MoneyTransactionMonitor();
                    monitor.Process(session);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// This method is meant to find if a ticket is related to an existing asset in the project; it does not
        /// do anything yet.
        /// </summary>
        /// <param name="session"></param>
        private void UpdateAssetsFromTickets(MqCensusSessionCore session)
        {
            try
            {
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// This method execute maintenance tasks from several modules in the Asset Management Project.
        /// </summary>
        /// <param name="session"></param>
        private void AssetsMaintenance(MqCensusSessionCore session)
        {
            VNProject assetManagementProject = session.Projects.Get(VNProject.ProjTemplate.AssetManagement);

            // These four steps run only outside working time, in this order.
            // ReconcileInstallations also checks its own schedule.
            if (!session.IsWorkingTime)
            {
                //Calculate Asset Type Cost values for Expenses
                new AssetTypeCollection(assetManagementProject).CalculateTotals(assetManagementProject);

                //Asset Type Cost update based on BOM or Price Changes in Asset Type
                new AssetMaintenance(session).SetAssetTypeCost();

                ReconcileInstallations(session);

                new WarrantyInfoUpdater(assetManagementProject).Update();
            }

            // Depreciation ignores working time and follows only its schedule. FinishRun comes
            // after Calculate, so if Calculate throws, the run is not recorded and the exception
            // ends the pass.
            ScheduledTask st = session.Settings.GetScheduledTask(ConfigurationItem.RecordIDs.CalculateDepreciation);
            if (st.IsTimeToRun())
            {
                //Depreciation Calculation
                DepreciationCalculator calculator = new DepreciationCalculator(session);
                calculator.Calculate();
                st.FinishRun();
            }

            //Execute Asset Maintenance Tasks Based on OrgUnit's Settings
            new OrganizationalUnitCollection(session).ExecuteAssetMaintenanceTasks();
        }

        /// <summary>
        /// This method is used to run several maintenance tasks
        /// </summary>
        /// <param name="session"></param>
        private void UserMaintenanceTasks(MqCensusSessionCore session)
        {
            //set the not seen recently for users
            new UserMaintenance(session).SetNotSeenRecently();

            // Outside working time only. KPIs update only for the Enterprise edition or the Server
            // or Service option, and only when either of the two named organisations exists.
            if (!session.IsWorkingTime)
            {
                //Update the Server Settings
                if ((session.Edition.Edition == VIZOREdition.EditionEnum.Enterprise ||
                      session.Edition.Options.Contains(VIZOREdition.EditionOptionsEnum.Server)) ||
                     session.Edition.Options.Contains(VIZOREdition.EditionOptionsEnum.Service))
                {
                    if (session.Organizations.Exists("Vector Networks") ||
                        session.Organizations.Exists("Vector Networks Inc. (USA)"))
                    {
                        session.Organizations.UpdateKPIs();
                    }
                }
            }
        }

        /// <summary>
        /// This method allow us to find every software asset instance that has installations, but is
        /// not from the correct type. This needs to be done since we are executing filter-by condition
        /// from the SWInstallation table, and we refers to the asset instance object.
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        public bool ReconcileInstallations(MqCensusSessionCore session)
        {
            try
            {
                ScheduledTask st = session.Settings.GetScheduledTask(ConfigurationItem.RecordIDs.StartReconcileInstallations);
                st.SetEnabledFromInterval();
                if (st.IsTimeToRun())
                {
                    // The software inventory project is opened before the collection that reads
                    // installations is built.
                    session.OpenProject(VNProject.ProjTemplate.SWInventory);
                    // Brackets quote the field name; only installations with an asset type set are
                    // reconciled.
                    string condition = " [" + SWInstallation.DtsFields.Asset_Type.Name + "] IS NOT NULL ";
                    SWInstallationsCollection swiCollection = new SWInstallationsCollection(session, false);
                    swiCollection.ReconcileWithAssetInstances(condition);

                    MqEventLog.LogInformation("ReconcileInstallations, Finished reconciling installations vs software asset instance allocations.");
                    // FinishRun is reached only after reconciliation returns. If it throws, the
                    // run is not recorded and false is returned.
                    st.FinishRun();
                }
                else
                {
                    MqEventLog.LogInformation("ReconcileInstallations: it is not time to run.");
                }

                // True also when it was not time to run; false only when an exception was caught.
                return true;
            }
            catch(Exception ex)
            {
                MqEventLog.LogError(ex);
                return false;
            }
        }

        /// <summary>
        /// This method allow us to run SWDisc as part of the integration service. SWDisc is an internal tool to
        /// apply best matches on discoveries.
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        private bool ExecuteSWDisc(MqCensusSessionCore session)
        {
            // The threshold is inclusive: at exactly 60% usage the tool still launches.
            if (LocalComputer.GetCPUUsagePercentage() <= 60)
            {
                MqEventLog.LogInformation("ServiceTasksExecuter.ExecuteSWDisc, Launching executeable.");
                //execute the application
                VNProcess proc = new VNProcess();
                // The path is resolved from this assembly's folder, because a service's working
                // directory is not its install folder. The tool runs at below-normal priority.
                proc.RunCommand(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "MqSWDisc.exe"), "", false, true, 0, ProcessPriorityClass.BelowNormal);
            }
            else
            {
                MqEventLog.LogWarning("Not running SWDisc now because CPU usage is >60%");
            }
            // True whether the tool was launched or skipped for CPU load.
            return true;
        }

        /// <summary>
        /// This method run actions from the project Asset Management related to the Life Cycle
        /// of a Asset
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        private bool ExecuteAssetLifeCycleActions(MqCensusSessionCore session)
        {
            MqEventLog.LogInformation("ServiceTasksExecuter.ExecuteActions, Starting.");

            MqHRITActionExec.MqHRITActionExec action = new MqHRITActionExec.MqHRITActionExec();
            // Exceptions are not caught here and pass to the caller.
            action.ExecuteActions(session);
            return true;
        }

        /// <summary>
        /// This method removes the sample data when it is requested to do it.
        /// </summary>
        /// <param name="session"></param>
        private void RemoveSampleData(MqCensusSessionCore session)
        {
            ScheduledTask st = session.Settings.GetScheduledTask(ConfigurationItem.RecordIDs.RemoveSample);
            // Uses RunNow rather than IsTimeToRun, so removal happens only on request. FinishRun
            // follows Remove, so the request is recorded as done only after removal returns.
            if (st.RunNow)
            {
                SampleData sd = new SampleData(session);
                sd.Remove();
                st.FinishRun();
            }
        }

        /// <summary>
        /// This method allows us to delete all expired logon entries from the user sessions table
        /// </summary>
        /// <param name="session"></param>
        private void RemoveExpiredLogonEntries(MqCensusSessionCore session)
        {
            try
            {
                ViewSessionMgr vsm = new ViewSessionMgr(session);

                SQLStatementBuilder stmt = new SQLStatementBuilder();
                // Strictly less than: an entry logged in at exactly the expiry timestamp is kept.
                stmt.AddLTCondition(ViewSession.DtsFields.TimeLoggedIn, LogonInfo.GetExpiredTimestamp());
                
                foreach(ViewSession vs in vsm.Load(stmt.WhereCondition))
                {
                    // One removal that throws stops the remaining removals; the error is logged
                    // and the pass continues.
                    vs.Logon.Remove();
                }
            }
            catch(Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
    }
}
