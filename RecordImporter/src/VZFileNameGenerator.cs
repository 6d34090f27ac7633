/*
 * Builds and reads monthly logon file names made of MqLogons, a three-letter month, a four-digit
 * year and .csv. CreateLogonsFilesNamesFromLastNDays fills FilesNamesList with one name per
 * calendar month covered by a day window, newest first. getMoreRecentDate finds the latest month
 * already present in a folder by parsing names back at fixed character positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Globalization;



namespace RecordImporter
{
    public class VZFileNameGenerator
    {
        /// <summary>
        /// Public list that each Create call clears and refills; callers read it after calling one
        /// of them.
        /// </summary>
        public List<string> FilesNamesList;
        public VZFileNameGenerator()
        {
            this.FilesNamesList = new List<string>();
        }

        /// <summary>
        /// Builds names like "MqLogonsMar2024.csv" for March 2024. The month text comes from the
        /// invariant culture's "MMM" pattern, while ParseDateFromFileName reads the name back by
        /// fixed character positions.
        /// </summary>
        public string GenerateLogonFileName(DateTime date)
        {
            var monthName = date.ToString("MMM", CultureInfo.InvariantCulture);
            var year = date.Year;
            return $"MqLogons{monthName}{year:D4}.csv";
        }

        /// <summary>
        /// Steps month by month from fromDate while it is not past the date part of toDate,
        /// producing one name per step.
        /// </summary>
        public void GenerateFilesListNameByDateRange(DateTime fromDate, DateTime toDate)
        {
            var currentDate = fromDate;
            while (currentDate <= toDate.Date)
            {
                var fileName = this.GenerateLogonFileName(currentDate);
                currentDate = currentDate.AddMonths(1);
            }
        }

        /// <summary>
        /// Returns the first day of the newest month among the matching files, or today when none
        /// match. Every file matching the pattern must follow the generated layout, since a
        /// malformed name throws during parsing.
        /// </summary>
        public DateTime getMoreRecentDate(string filePath, string fileNamePattern)
        {
            var date = DateTime.Today;
            var latestFilesProcessed = Directory.GetFiles(filePath, fileNamePattern)
                                 .Select(f => Path.GetFileName(f))
                                 .ToArray()
                                 .Select(file => new
                                 {
                                     File = file,
                                     Date = ParseDateFromFileName(file)
                                 })
                                 .OrderByDescending(x => x.Date)
                                 .Select(x => x.Date)
                                 .ToArray();
            if (latestFilesProcessed.Length != 0)
                date = latestFilesProcessed[0];
            return date;
        }
        private static DateTime ParseDateFromFileName(string fileName)
        {
            string[] months = { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };
            // "MqLogons" is 8 characters, so the month sits at positions 8 to 10 and the year at
            // 11 to 14; MqLogonsMar2024.csv gives Mar and 2024, hence the first of March 2024.
            string monthPart = fileName.Substring(8, 3);
            int year = int.Parse(fileName.Substring(11, 4));
            // An unknown month text gives IndexOf -1, so month 0, and the DateTime constructor
            // below throws.
            int month = Array.IndexOf(months, monthPart) + 1; // +1 because the array index is zero-based

            return new DateTime(year, month, 1);
        }

        /// <summary>
        /// Same window logic as the overload below, with today as the end point.
        /// </summary>
        public void CreateLogonsFilesNamesFromLastNDays(int numberOfDays)
        {
            var today = DateTime.Today;
            var fromDate = today.AddDays(-numberOfDays).Date;
            fromDate = new DateTime(fromDate.Year, fromDate.Month, 1);
            today = new DateTime(today.Year, today.Month, DateTime.DaysInMonth(today.Year, today.Month));
            List<string> filesNamesList = new List<string>();
            for (var date = fromDate; date <= today; date = date.AddMonths(1))
            {
                var logonFileName = GenerateLogonFileName(date);
                filesNamesList.Add(logonFileName);
            }
            filesNamesList.Reverse();
            this.FilesNamesList.Clear();
            this.FilesNamesList.AddRange(filesNamesList);
        }

        /// <summary>
        /// The window starts numberOfDays before startDate, snapped to the first of that month, and
        /// ends on the last day of startDate's month. Example: 45 days before 10 March is 25
        /// January, so names cover January, February and March, stored reversed as Mar, Feb, Jan.
        /// Zero days gives only startDate's month.
        /// </summary>
        public void CreateLogonsFilesNamesFromLastNDays(int numberOfDays, DateTime startDate)
        {
            var today = startDate;
            var fromDate = today.AddDays(-numberOfDays).Date;
            fromDate = new DateTime(fromDate.Year, fromDate.Month, 1);
            today = new DateTime(today.Year, today.Month, DateTime.DaysInMonth(today.Year, today.Month));
            List<string> filesNamesList = new List<string>();
            for (var date = fromDate; date <= today; date = date.AddMonths(1))
            {
                var logonFileName = GenerateLogonFileName(date);
                filesNamesList.Add(logonFileName);
            }
            filesNamesList.Reverse();
            this.FilesNamesList.Clear();
            this.FilesNamesList.AddRange(filesNamesList);
        }
    }
}
