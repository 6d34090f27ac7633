using System;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// Tells the vendor's support system about a problem of this installation: a ticket opened there
    /// (VZClientVNS) for the installation's address, the text's COMPUTER_INFO replaced by this computer's
    /// details. Send also keeps the notification as a record of a project of the installation.
    /// </summary>
    public class SystemNotification
    {
        /// <summary>Stands in a text for the details of the computer it was written on.</summary>
        public const string COMPUTER_INFO = "<Local Computer Info>";

        public class SystemNotificationParams
        {
            public VZClientVNS.Category Category { get; set; }
            public VZClientVNS.Subcategory Subcategory { get; set; }
            /// <summary>The project that keeps the notification as a record, with FieldValues; null for none.</summary>
            public VNProject ContextProject { get; set; }
            /// <summary>The record the notification is about.</summary>
            public int ContextDtsRecordID { get; set; }
            public FieldValueCollection FieldValues { get; set; }
            public string Summary { get; set; } = "";
            public string Description { get; set; } = "";
            public int EmailTemplateID { get; set; }
            /// <summary>Open the ticket at the vendor's support system too.</summary>
            public bool SendEmailAndTicket { get; set; }
        }

        private readonly MqCensusSessionCore _session;

        public SystemNotification(MqCensusSessionCore session)
        {
            _session = session;
        }

        private string ComputerInfo => "computer " + Environment.MachineName + " (" + Environment.OSVersion + "), installation " + _session.PublicURL();

        /// <summary>
        /// Opens the ticket at the vendor's support system; its ID there, 0 when none was opened.
        /// </summary>
        public int NotifyVector(string title, string body, VZClientVNS.Category category, VZClientVNS.Subcategory subcategory)
        {
            string text = (body ?? "").Replace(COMPUTER_INFO, ComputerInfo);
            MqEventLog.LogWarning("Notifying the vendor: " + title + ": " + text);
            return new VZClientVNS().SubmitTicket(_session.PublicURL(), title, text, category, subcategory);
        }

        /// <summary>
        /// Keeps the notification as a record of the context project (its field values), and opens the
        /// ticket too when SendEmailAndTicket is set.
        /// </summary>
        public void Send(SystemNotificationParams notification)
        {
            if (notification.ContextProject != null && notification.FieldValues != null)
            {
                int id = notification.ContextProject.Records.Create(notification.FieldValues);
                MqEventLog.LogInformation("Notification " + id + " of project " + notification.ContextProject.Name + " about record " + notification.ContextDtsRecordID + ": " + notification.Summary);
            }
            if (notification.SendEmailAndTicket)
            {
                NotifyVector(notification.Summary, notification.Description, notification.Category, notification.Subcategory);
            }
        }
    }
}
