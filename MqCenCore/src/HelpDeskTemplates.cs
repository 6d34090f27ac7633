using System.Data;
using System.Linq;
using CyneZo;

namespace MqCenCore
{
    /// <summary>
    /// The template tickets of a help desk: its tickets that actions make their tickets from (the
    /// actions' Template_Ticket_ID).
    /// </summary>
    public class HelpDeskTemplates
    {
        private readonly string _project;
        private readonly MqCensusSessionCore _session;

        public HelpDeskTemplates(string project, MqCensusSessionCore session)
        {
            _project = project;
            _session = session;
        }

        /// <summary>
        /// The template tickets' IDs and summaries, one table; empty when the help desk or the actions
        /// project is missing.
        /// </summary>
        public DataSet GetTemplates()
        {
            VNProject helpDesk = _session.Projects.Get(_project);
            VNProject actions = _session.Projects.Get(VNProject.ProjTemplate.Action);
            int[] ids = actions == null ? new int[0] : actions.DataStore(VNDataStore.DataStoreType.Records).Execute_GetIDs(
                "SELECT DISTINCT [" + VNAction.DtsFields.TemplateTicketID.Name + "] FROM " + MqUtilsNET.MqCenUtils.BracketString(actions.MainDataTable) +
                " WHERE [" + VNAction.DtsFields.TemplateTicketID.Name + "] > 0").Distinct().ToArray();
            if (helpDesk == null || ids.Length == 0)
            {
                return new DataSet();
            }
            return helpDesk.DataStore(VNDataStore.DataStoreType.Records).ExecuteQuery("SELECT [" + DtsRecordCollection.FLD_ID + "], [" + HDTicket.DtsFields.Summary.Name + "] FROM " +
                MqUtilsNET.MqCenUtils.BracketString(helpDesk.MainDataTable) + " WHERE " + DtsRecordCollection.InParameters("[" + DtsRecordCollection.FLD_ID + "]", ids.Length, 0) +
                " ORDER BY [" + DtsRecordCollection.FLD_ID + "]", ids.Cast<object>().ToArray());
        }
    }
}
