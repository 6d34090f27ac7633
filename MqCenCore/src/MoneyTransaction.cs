using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CyneZo;
using MqCenCore.InTouchRequestResponseEntities;
using MqUtilsNET;
using Newtonsoft.Json;

namespace MqCenCore
{
    /// <summary>
    /// A charge to a user (a record of the transactions project): its amount, what is still owed of
    /// it (Balance) and the last payment made on it.
    /// </summary>
    public class MoneyTransaction
    {
        public static class DtsFields
        {
            public static readonly DeclaredDtsField ID = new DeclaredDtsField(1, "nID");
            public static readonly DeclaredDtsField Description = new DeclaredDtsField(2, "Description");
            public static readonly DeclaredDtsField Person = new DeclaredDtsField(3, "Person");
            public static readonly DeclaredDtsField Amount = new DeclaredDtsField(4, "Amount");
            public static readonly DeclaredDtsField Balance = new DeclaredDtsField(5, "Balance");
            public static readonly DeclaredDtsField Charge_Date = new DeclaredDtsField(6, "Charge_Date");
            public static readonly DeclaredDtsField Paid_Date = new DeclaredDtsField(7, "Paid_Date");
            public static readonly DeclaredDtsField Payment_Reference = new DeclaredDtsField(8, "Payment_Reference");
            public static readonly DeclaredDtsField Charge_Type = VNAction.DtsFields.Charge_Type;
        }

        public MoneyTransaction(DtsRecord record)
        {
            DtsRecord = record;
        }

        public DtsRecord DtsRecord { get; }
        public int ID => DtsRecord.ID;
        public decimal Balance => DtsRecord.GetFieldValueC(DtsFields.Balance);

        /// <summary>
        /// Takes the payment off the balance (never below nothing owed) and records its date and
        /// reference; false when the record can't be written.
        /// </summary>
        public bool ApplyPayment(MoneyTransactionPayment payment)
        {
            FieldValueCollection values = DtsRecord.FieldValuesToSave();
            values.Add(DtsFields.Balance, Math.Max(0m, Balance - payment.Amount));
            values.Add(DtsFields.Paid_Date, payment.Date);
            values.Add(DtsFields.Payment_Reference, payment.Reference ?? "");
            return DtsRecord.Update(values);
        }
    }

    /// <summary>
    /// A payment to apply to a charge.
    /// </summary>
    public class MoneyTransactionPayment
    {
        public decimal Amount { get; set; }
        public DateTime Date { get; set; }
        public string Reference { get; set; }

        /// <summary>
        /// Takes the payment from an InTouch charge update; false when it pays nothing.
        /// </summary>
        public bool Convert(ChargeUpdateRequest request)
        {
            Amount = request.amountPaid;
            Date = request.paymentDate == default ? DateTime.Now : request.paymentDate;
            Reference = request.reference;
            return Amount > 0;
        }
    }

    /// <summary>
    /// The charges of the session's transactions project.
    /// </summary>
    public class MoneyTransactionCollection : IEnumerable<MoneyTransaction>
    {
        private readonly MqCensusSessionCore _session;
        private List<MoneyTransaction> _transactions = new List<MoneyTransaction>();

        public MoneyTransactionCollection(MqCensusSessionCore session)
        {
            _session = session;
        }

        private VNProject Project => _session.Projects.Get(VNProject.ProjTemplate.Transactions);

        /// <summary>
        /// Loads all the charges.
        /// </summary>
        public void Load()
        {
            Load(new SQLStatementBuilder());
        }

        /// <summary>
        /// Loads the charges that still have something owed.
        /// </summary>
        public void Load_BalanceOwing()
        {
            SQLStatementBuilder where = new SQLStatementBuilder();
            where.AddGTCondition(MoneyTransaction.DtsFields.Balance, 0);
            Load(where);
        }

        private void Load(SQLStatementBuilder where)
        {
            VNProject project = Project;
            _transactions = project.Records.GetIDs(where).Select(id => new MoneyTransaction(project.Records.GetRecord(id, false))).ToList();
        }

        public bool Exists(int id)
        {
            return _transactions.Any(t => t.ID == id);
        }

        public MoneyTransaction Get(int id)
        {
            return _transactions.FirstOrDefault(t => t.ID == id);
        }

        /// <summary>
        /// The charges as a list of another shape, such as List&lt;FineResponse&gt;: each as an object
        /// with fineId, userId, fineTypeId, description, amount, balance and date.
        /// </summary>
        public T Convert<T>()
        {
            var fines = _transactions.Select(t => new
            {
                fineId = t.ID,
                userId = t.DtsRecord.GetFieldValueL(MoneyTransaction.DtsFields.Person),
                fineTypeId = t.DtsRecord.GetFieldValueL(MoneyTransaction.DtsFields.Charge_Type),
                description = t.DtsRecord.GetFieldValueS(MoneyTransaction.DtsFields.Description),
                amount = t.DtsRecord.GetFieldValueC(MoneyTransaction.DtsFields.Amount),
                balance = t.Balance,
                date = t.DtsRecord.GetFieldValueD(MoneyTransaction.DtsFields.Charge_Date)
            });
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(fines));
        }

        public IEnumerator<MoneyTransaction> GetEnumerator()
        {
            return _transactions.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// Choices as lists of another shape, such as List&lt;LocationResponse&gt;: each choice as an
    /// object with its id and name.
    /// </summary>
    public class ChoiceListConverter
    {
        public T Convert<T>(List<ChoiceValue> choices)
        {
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject((choices ?? new List<ChoiceValue>()).Select(c => new { id = c.ID, name = c.Name })));
        }
    }
}
