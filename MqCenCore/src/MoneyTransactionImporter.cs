using System;
using System.Data;
using System.Globalization;
using System.IO;
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// Imports charges from outside systems into the transactions project: the CSV files they leave
    /// in the folder of the configuration item MoneyTransactionsImport among the external imports
    /// (External Imports/5/). Each row is a charge, its columns named as the project's fields (by
    /// name or caption): Person (the user, by any of his keys), Amount, Balance (the amount when not
    /// given), Description, Charge_Date (today when not given), Charge_Type (a kind of charge by name
    /// or ID). A file is renamed tmp_ while it is imported and moved aside (.bak) when done.
    /// </summary>
    public class MoneyTransactionImporter
    {
        private readonly MqCensusSessionCore _session;

        public MoneyTransactionImporter(MqCensusSessionCore session)
        {
            _session = session;
        }

        public void Import()
        {
            string folder = Path.Combine(BRAVOVIOInstallationPaths.ExternalImportsFolder(), ((int)ConfigurationItem.RecordIDs.MoneyTransactionsImport).ToString());
            if (!Directory.Exists(folder))
            {
                MqEventLog.LogInformation("No charges to import: there is no folder " + folder);
                return;
            }
            VNProject transactions = _session.Projects.Get(VNProject.ProjTemplate.Transactions);
            foreach (string file in Directory.GetFiles(folder, "*.csv"))
            {
                if (Path.GetFileName(file).StartsWith(MqFileUtils.TMP_PREFIX, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                string path = MqFileUtils.TmpFile(file);
                try
                {
                    int imported = 0;
                    DataTable rows = CSV.CSVFileToDataSet(path, true);
                    foreach (DataRow row in rows.Rows)
                    {
                        FieldValueCollection charge = transactions.FieldValuesToSave();
                        foreach (DataColumn column in rows.Columns)
                        {
                            Field field = transactions.Fields.GetField(column.ColumnName, false);
                            string text = VNDataRow.Get(row, column.ColumnName);
                            if (field != null && text != "")
                            {
                                charge.Add(field.ID, Value(field, text));
                            }
                        }
                        if (charge.GetValueL(MoneyTransaction.DtsFields.Person) <= 0)
                        {
                            MqEventLog.LogWarning("A charge of " + file + " names no known person; it is not imported.");
                            continue;
                        }
                        if (charge.Get(MoneyTransaction.DtsFields.Balance) == null)
                        {
                            charge.Add(MoneyTransaction.DtsFields.Balance, charge.Get(MoneyTransaction.DtsFields.Amount)?.Value ?? 0m);
                        }
                        if (charge.Get(MoneyTransaction.DtsFields.Charge_Date) == null)
                        {
                            charge.Add(MoneyTransaction.DtsFields.Charge_Date, DateTime.Today);
                        }
                        if (transactions.Records.Create(charge) > 0)
                        {
                            imported++;
                        }
                    }
                    MqFileUtils.Backup(MqFileUtils.TmpFile(path, true));
                    MqEventLog.LogInformation("Imported " + imported + " of " + rows.Rows.Count + " charges from " + file);
                }
                catch (Exception ex)
                {
                    MqEventLog.LogError("Importing the charges of " + file + ": " + ex);
                    MqFileUtils.TmpFile(path, true);
                }
            }
        }

        /// <summary>
        /// The value to store for the field: the person's user ID, a number, a date, a choice's ID.
        /// </summary>
        private object Value(Field field, string text)
        {
            if (field.ID == MoneyTransaction.DtsFields.Person.ID)
            {
                return _session.UserAccounts.FirstWithAnyKey(text)?.ID ?? 0;
            }
            switch (field.DataType)
            {
                case DataType.Numeric:
                case DataType.Number:
                    return decimal.Parse(text, CultureInfo.InvariantCulture);
                case DataType.Date:
                    return DateTime.Parse(text, CultureInfo.InvariantCulture);
                case DataType.SingleChoice:
                    return MqCenUtils.IfNullL(field.ConvertToChoiceIDIfNeeded(text));
                default:
                    return text;
            }
        }
    }
}
