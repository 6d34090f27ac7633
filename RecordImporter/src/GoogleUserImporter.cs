using System;
using System.Collections.Generic;
using System.Linq;
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using MqCenCore;
using MqUtilsNET;

namespace RecordImporter
{
    /// <summary>
    /// Imports the users of a Google tenant into the users project, page by page through the import
    /// framework with GoogleUserDataConverter: the users of each organizational unit that the rule maps
    /// to groups (with its child units), or all the tenant's users when it maps no unit.
    /// </summary>
    public class GoogleUserImporter : IRecordImporter
    {
        private readonly MqCensusSessionCore _session;
        private readonly ImportRule _importRule;
        private readonly GoogleConnector _connector;
        private readonly GoogleUserDataConverter _converter;

        public GoogleUserImporter(DirectoryService directoryService, MqCensusSessionCore session, ImportRule importRule)
        {
            _session = session;
            _importRule = importRule;
            _connector = new GoogleConnector(importRule, directoryService);
            _converter = new GoogleUserDataConverter(session, importRule, directoryService);
        }

        /// <summary>
        /// Adds or updates the account of the Google user.
        /// </summary>
        public void SyncOneUser(User user)
        {
            _converter.ImportOne(user, null);
        }

        /// <summary>
        /// Imports the users (those whose name or e-mail starts with ImportItemOnly, when given) and
        /// saves the run's totals and log in the rule.
        /// </summary>
        public void Sync(ImportProcessParameters parameters)
        {
            try
            {
                _importRule.InitializeImport();
                List<string> ous = _importRule.MappedGroups.GetExternalOUs().ToList();
                if (ous.Count == 0)
                {
                    ous.Add("");
                }
                foreach (string ou in ous)
                {
                    UsersResource.ListRequest request = _connector.GetUsersRequest(ou, parameters, UsersResource.ListRequest.ProjectionEnum.Full);
                    object page = GoogleConnector.ExecuteRequest(request, _importRule, out bool doNotTryAgain);
                    if (doNotTryAgain)
                    {
                        break;
                    }
                    if (page != null)
                    {
                        new ImportProcess<User, UserAccountBase, object>(_session.Projects.GetUsersProject(), _importRule, parameters).Import(request, ref page, _converter);
                    }
                }
                _importRule.FinalizeImport(1);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }
    }
}
