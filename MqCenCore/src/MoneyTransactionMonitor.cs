using System.Data;
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// Makes the charges (receipts) of repairs: a help desk ticket with an amount to charge
    /// (Charge_Amount) and a contact, once closed, gets a charge to him in the transactions project, with
    /// its summary, kind of charge and closing date; the ticket keeps the charge's ID
    /// (Money_Transaction), so that it is charged once.
    /// </summary>
    public class MoneyTransactionMonitor
    {
        public void Process(MqCensusSessionCore session)
        {
            VNProject helpDesk = session.Projects.Get(VNProject.ProjTemplate.HelpDesk);
            VNProject transactions = session.Projects.Get(VNProject.ProjTemplate.Transactions);
            DataTable repairs = helpDesk.DataStore(VNDataStore.DataStoreType.Records).ExecuteQuery("SELECT * FROM " + MqCenUtils.BracketString(helpDesk.MainDataTable) + " WHERE [" +
                HDTicket.DtsFields.Charge_Amount.Name + "] > @p0 AND [" + HDTicket.DtsFields.Contact.Name + "] > @p0 AND [" + HDTicket.DtsFields.ClosedDate.Name + "] IS NOT NULL AND [" + HDTicket.DtsFields.Money_Transaction.Name + "] IS NULL", 0).Tables[0];
            foreach (DataRow repair in repairs.Rows)
            {
                FieldValueCollection charge = transactions.FieldValuesToSave();
                charge.Add(MoneyTransaction.DtsFields.Description, VNDataRow.Get(repair, HDTicket.DtsFields.Summary.Name));
                charge.Add(MoneyTransaction.DtsFields.Person, VNDataRow.GetL(repair, HDTicket.DtsFields.Contact.Name));
                charge.Add(MoneyTransaction.DtsFields.Amount, VNDataRow.GetC(repair, HDTicket.DtsFields.Charge_Amount.Name));
                charge.Add(MoneyTransaction.DtsFields.Balance, VNDataRow.GetC(repair, HDTicket.DtsFields.Charge_Amount.Name));
                charge.Add(MoneyTransaction.DtsFields.Charge_Date, VNDataRow.GetD(repair, HDTicket.DtsFields.ClosedDate.Name));
                charge.Add(MoneyTransaction.DtsFields.Charge_Type, VNDataRow.GetL(repair, HDTicket.DtsFields.Charge_Type.Name));
                int ticketID = VNDataRow.GetL(repair, DtsRecordCollection.FLD_ID);
                int chargeID = transactions.Records.Create(charge);
                if (chargeID > 0)
                {
                    helpDesk.Records.GetRecord(ticketID, false).UpdateField(HDTicket.DtsFields.Money_Transaction, chargeID, "The charge of the repair");
                    MqEventLog.LogInformation("Made the charge " + chargeID + " of the repair " + ticketID);
                }
            }
        }
    }
}
