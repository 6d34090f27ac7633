/*
 * Appends a timestamped line to the activity log of the record that a queued outgoing message
 * belongs to. The message's record ID and subject are read from the mail integration queue table
 * by the message's nId.
 */
using System;
using MqCenCore;
using MqUtilsNET;

namespace MqRulesNET
{
    /// <summary>
    /// Shows in a record that a message about it was sent: a line in its activity log.
    /// </summary>
    public class MqMailUpdate
    {
        private readonly MqCensusSessionCore _session;
        private readonly VNProject _project;

        public MqMailUpdate(MqCensusSessionCore session, VNProject project)
        {
            _session = session;
            _project = project;
        }

        public void UpdateEMail(int messageId)
        {
            CyneZo.VNDataRow message = _project.DataStore(CyneZo.VNDataStore.DataStoreType.Records)
                .GetRow("SELECT [nRecordID], [tSubject] FROM [" + OutgoingMailQueue.TBL_MAIL_INTEGRATION_QUEUE + "] WHERE [nId] = @p0", messageId);
            // A record ID of 0 or less means the message has no record, and nothing is logged.
            DtsRecord record = message.GetL("nRecordID") > 0 ? _project.Records.GetRecord(message.GetL("nRecordID"), true) : null;
            if (record != null)
            {
                string log = record.GetFieldValueS(HDTicket.DtsFields.ActivityLog);
                // A line break is added only when the log already has text, so the first entry
                // starts the field.
                record.UpdateField(HDTicket.DtsFields.ActivityLog, (log == "" ? "" : log + Environment.NewLine) + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + " E-mail sent: " + message.Get("tSubject"));
            }
        }
    }
}
