using System.Linq;
using MqCenCore;
using MqUtilsNET;

namespace RecordImporter
{
    /// <summary>
    /// Runs the enabled OneRoster users import rules that are due, one after the other (the task
    /// service calls it outside working time).
    /// </summary>
    public class OneRosterConnector
    {
        public void ImportUsers(MqCensusSessionCore session)
        {
            foreach (ImportRule rule in ImportRuleCollection.LoadEnabled(ImportRule.ImportEntityType.User, ImportRule.SourceSystemType.OneRoster, session).Where(r => r.IsTimeToRun()))
            {
                MqEventLog.LogInformation("Importing the users of OneRoster with the rule " + rule);
                new OneRosterImporter(new UserImportRule(session, rule), session).Import().Wait();
            }
        }
    }
}
