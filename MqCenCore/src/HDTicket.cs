using CyneZo;

namespace MqCenCore
{
    /// <summary>
    /// A help desk ticket: a record of the help desk project.
    /// </summary>
    public static class HDTicket
    {
        public static class DtsFields
        {
            public static readonly DeclaredDtsField CreatedFromExtEntity = new DeclaredDtsField(101, "CreatedFromExtEntity");
            public static readonly DeclaredDtsField Summary = new DeclaredDtsField(102, "Summary");
            public static readonly DeclaredDtsField Organization = new DeclaredDtsField(103, "Organization");
            public static readonly DeclaredDtsField Contact = new DeclaredDtsField(104, "Contact");
            public static readonly DeclaredDtsField State = new DeclaredDtsField(105, "State");
            public static readonly DeclaredDtsField Owner = new DeclaredDtsField(106, "Owner");
            public static readonly DeclaredDtsField Submitted_Date = new DeclaredDtsField(107, "Submitted_Date");
            public static readonly DeclaredDtsField ClosedDate = new DeclaredDtsField(108, "ClosedDate");
            public static readonly DeclaredDtsField ActivityLog = new DeclaredDtsField(109, "ActivityLog");
            // A repair's charge to its contact (its kind and amount), and the charge made of it once
            // the ticket is closed (see MoneyTransactionMonitor).
            public static readonly DeclaredDtsField Charge_Type = new DeclaredDtsField(110, "Charge_Type");
            public static readonly DeclaredDtsField Charge_Amount = new DeclaredDtsField(111, "Charge_Amount");
            public static readonly DeclaredDtsField Money_Transaction = new DeclaredDtsField(112, "Money_Transaction");
        }
    }

    /// <summary>
    /// A change request: a record of the change management project (template CMActions).
    /// </summary>
    public static class ChangeRequest
    {
        public static class DtsFields
        {
            public static readonly DeclaredDtsField Summary = new DeclaredDtsField(101, "Summary");
            public static readonly DeclaredDtsField Contact = new DeclaredDtsField(102, "Contact");
            public static readonly DeclaredDtsField State = new DeclaredDtsField(103, "State");
            public static readonly DeclaredDtsField Owner = new DeclaredDtsField(104, "Owner");
        }
    }
}
