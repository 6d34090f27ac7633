using Microsoft.Graph;
using MqCenCore;
using MqUtilsNET;
using System.Linq;
using System.Threading.Tasks;

namespace RecordImporter
{
    /// <summary>
    /// Imports the users among the members of a directory group into user accounts, through the
    /// rule's user import with the AzureUserDataConverter of the group, a page of members at a time.
    /// </summary>
    public class AzureGroupImporter
    {
        private readonly UserImportRule _userImportRule;
        private readonly MqCensusSessionCore _session;
        private readonly GraphServiceClient _graphSvcClient;
        private readonly AzureConnector _connector;

        public AzureGroupImporter(UserImportRule userImportRule, MqCensusSessionCore session, GraphServiceClient graphSvcClient, AzureConnector connector)
        {
            _userImportRule = userImportRule;
            _session = session;
            _graphSvcClient = graphSvcClient;
            _connector = connector;
        }

        /// <summary>
        /// Imports the group's users, each added to the internal group (none when it is empty), and
        /// returns once done: the request of the last page of members read, which has not run to
        /// completion when a page could not be read in time, the pages after it being left out.
        /// </summary>
        public Task ImportUsers(Group group, string internalName)
        {
            _userImportRule.CustomConverter = new AzureUserDataConverter(_session, _graphSvcClient, _userImportRule.ImpRuleDefinition, group);
            string[] addToGroups = string.IsNullOrWhiteSpace(internalName) ? new string[0] : new[] { internalName };
            Task<IGroupMembersCollectionWithReferencesPage> request = _graphSvcClient.Groups[group.Id].Members.Request().GetAsync();
            while (true)
            {
                string error = Connector.WaitForTask(request, _session);
                if (!string.IsNullOrWhiteSpace(error))
                {
                    AzureImporter.SaveErrorsToRule(_userImportRule.ImpRuleDefinition, $"Members of {group.DisplayName} errors:{error}");
                }
                if (request.Status != TaskStatus.RanToCompletion || !_connector.ShouldContinue)
                {
                    break;
                }
                IGroupMembersCollectionWithReferencesPage members = request.Result;
                _userImportRule.SyncPage(members.OfType<User>().ToList(), addToGroups);
                if (members.NextPageRequest == null)
                {
                    break;
                }
                request = members.NextPageRequest.GetAsync();
            }
            // The converter's mappings of user fields stay in the rule's list once a page is
            // imported; the rule's imports of devices that follow must not apply them to assets.
            _userImportRule.ImpRuleDefinition.GetMappedFields();
            return request;
        }
    }
}
