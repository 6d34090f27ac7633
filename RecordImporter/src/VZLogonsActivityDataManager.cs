/*
 * Collects logon activity records into a DataTable owned by a VZLogonsActivityDataTableProcessor
 * and builds text reports from it. SetDataOnDataTable turns each list of strings into a row by
 * position, and adds only lists with exactly as many items as the table has columns. The report
 * methods look only at rows whose Action is "[Log On]". Two of them pick the latest by date, and
 * one counts logons per user and month. The printed reports leave out the built-in VSupport
 * account, but the tuple from GetUserClientLastActiveData does not. Rows must be added before the
 * reports are built.
 */
using MqCenCore;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace RecordImporter
{
    public class VZLogonsActivityDataManager
    {
        public DataTable dataTable { get;}
        /// <summary>
        /// The processor owns the table that every method here fills and reads.
        /// </summary>
        private VZLogonsActivityDataTableProcessor dtProcessor = new VZLogonsActivityDataTableProcessor();
        public VZLogonsActivityDataManager() { 
            
        }
        public void SetDataOnDataTable(List<List<string>> logonsList) {
           
            var countColumnsFields = dtProcessor.dataTable.Columns.Count;

            foreach (var listLogonData in logonsList) {
                // Lists of any other length are skipped silently; for example, a nine-item list
                // never becomes a row.
                if (listLogonData.Count == countColumnsFields) {
                    var newRow = dtProcessor.dataTable.NewRow();
                    // Item 0 is parsed as the date, with null as the fallback. The date sort and
                    // the month grouping rely on this value.
                    newRow["Date"] = MqCenUtils.IfNullDate(listLogonData[0],null);
                    newRow["Action"] = listLogonData[1];
                    newRow["Action ID"] = listLogonData[2];
                    newRow["User"] = listLogonData[3];
                    newRow["Computer"] = listLogonData[4];
                    newRow["Session"] = listLogonData[5];
                    newRow["Project"] = listLogonData[6];
                    newRow["View ID"] = listLogonData[7];
                    newRow["License Type"] = listLogonData[8];
                    newRow["Assign Type"] = listLogonData[9];
                    dtProcessor.AddRow(newRow);
                }
            }       
        }

        public string GetUserLastActiveData() {
            //Options to retrive last user active
            string filter = "Action = '[Log On]'";
            string sortOrder = "Date ASC";

            StringBuilder sb = new StringBuilder();
          
            // The filter keeps logon rows and sorts them by ascending date, so the last element is
            // the most recent logon.
            DataRow[] results = dtProcessor.dataTable.Select(filter, sortOrder);
            sb.AppendLine("=============================");
            sb.AppendLine("Last activity user logon: ");
            sb.AppendLine("=============================");

            if (results.Length > 0)
            {
                //Last user is the last one in ascending order.
                DataRow lastItem = results[results.Length - 1];
                // If the most recent logon is VSupport, nothing is printed under the header;
                // earlier users are not considered.
                if (lastItem["User"]?.ToString() != UserAccount.BuiltinUsers.VSupport.Name) {
                    sb.AppendLine($"User: {lastItem["User"]}");
                    sb.AppendLine($"Date: {lastItem["Date"]}");
                }
            }
            else
            {
                sb.AppendLine("No data found for last active user");
                Console.WriteLine("No se encontraron filas que coincidan con el filtro.");
            }

            return sb.ToString();
        }
        
        /// <summary>
        /// Returns the raw user and date text of the latest logon, or (null, null) when no row
        /// matches.
        /// </summary>
        public (string user, string date) GetUserClientLastActiveData() { 
            string filter = "Action = '[Log On]'";
            string sortOrder = "Date ASC";

            DataRow[] results = dtProcessor.dataTable.Select(filter, sortOrder);
            if (results.Length > 0) {
                DataRow lastItem = results[results.Length - 1];
                string user = lastItem["User"].ToString();
                string date = lastItem["Date"].ToString();
                return (user,date);
            }
            return (null,null);
        }

        /// <summary>
        /// Counts logons per user, month name and year, then regroups by month name alone, so the
        /// same month in two years falls into one group. For example, March 2023 and March 2024
        /// print under one heading. The heading uses the year of whichever entry has the most
        /// logons.
        /// </summary>
        public string GetLogonsUserByMonths() {
            var userLogons = dtProcessor.dataTable.Rows
                .Cast<DataRow>()
                .Where(row => (string)row["Action"] == "[Log On]")
                .GroupBy(row => new {
                    user = (string)row["User"],
                    month = ((DateTime)row["Date"]).ToString("MMMM"),
                    year = ((DateTime)row["Date"]).ToString("yyyy"),
                })
                .Select(grp => new {
                    user = grp.Key.user,
                    month = grp.Key.month,
                    year = grp.Key.year,
                    timesLogOn = grp.Count()
                })
                .GroupBy(q => q.month)
                .Select(g => new {
                    monthName = g.Key,
                    logons = g
                    .Select(userLogon => new {
                        user = userLogon.user,
                        logOnsNumber = userLogon.timesLogOn,
                        month = userLogon.month,
                        year = userLogon.year
                    })
                    .OrderByDescending(x => x.logOnsNumber)
                    .ToList()
                })
                .ToList();
            StringBuilder sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine("=============================");
            sb.AppendLine("Logons by month:");
            sb.AppendLine("=============================");

            foreach (var x in userLogons) {
                var yearToPrint = x.logons.FirstOrDefault()?.year;
                sb.AppendLine();
                sb.AppendLine($"Date: {x.monthName} {yearToPrint}");

                foreach (var userLogon in x.logons) {
                    // VSupport is skipped only when printing. It is still counted in the groups,
                    // so it can decide which year the heading shows.
                    if (userLogon.user != UserAccount.BuiltinUsers.VSupport.Name) {
                        sb.AppendLine($"User: {userLogon.user}, Number of logons: {userLogon.logOnsNumber}");
                    }
                }
            }
            return sb.ToString();
        }
    }
}
