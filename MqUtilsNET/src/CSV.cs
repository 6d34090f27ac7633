using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;

namespace MqUtilsNET
{
    /// <summary>
    /// Comma-separated files as the importers read them: the first line names the columns, a value
    /// in double quotes may hold commas, line breaks and doubled quotes ("a ""b"", c").
    /// </summary>
    public static class CSV
    {
        /// <summary>
        /// The file's rows, every column text; values are trimmed when trimValues is set. Blank lines
        /// are left out, and a row with more values than the header gets columns named Column&lt;n&gt;.
        /// </summary>
        public static DataTable CSVFileToDataSet(string filePath, bool trimValues)
        {
            List<List<string>> lines = ReadRows(File.ReadAllText(filePath, Encoding.UTF8));
            DataTable table = new DataTable(Path.GetFileNameWithoutExtension(filePath));
            if (lines.Count == 0)
            {
                return table;
            }
            foreach (string header in lines[0])
            {
                string name = header.Trim();
                table.Columns.Add(table.Columns.Contains(name) || name == "" ? "Column" + (table.Columns.Count + 1) : name, typeof(string));
            }
            foreach (List<string> values in lines.Skip(1))
            {
                while (table.Columns.Count < values.Count)
                {
                    table.Columns.Add("Column" + (table.Columns.Count + 1), typeof(string));
                }
                table.Rows.Add(values.Select(v => (object)(trimValues ? v.Trim() : v)).ToArray());
            }
            return table;
        }

        /// <summary>
        /// The first value of each data row: the rows' IDs.
        /// </summary>
        public static List<string> GetIDsOfRows(string filePath)
        {
            return ReadRows(File.ReadAllText(filePath, Encoding.UTF8)).Skip(1).Select(row => row[0].Trim()).ToList();
        }

        /// <summary>
        /// The values of one CSV line (quotes as in a file).
        /// </summary>
        public static string[] SplitLine(string line)
        {
            return ReadRows(line ?? "").FirstOrDefault()?.ToArray() ?? new string[0];
        }

        private static List<List<string>> ReadRows(string text)
        {
            List<List<string>> rows = new List<List<string>>();
            List<string> row = new List<string>();
            StringBuilder value = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quoted)
                {
                    if (c == '"' && i + 1 < text.Length && text[i + 1] == '"')
                    {
                        value.Append('"');
                        i++;
                    }
                    else if (c == '"')
                    {
                        quoted = false;
                    }
                    else
                    {
                        value.Append(c);
                    }
                }
                else if (c == '"')
                {
                    quoted = true;
                }
                else if (c == ',')
                {
                    row.Add(value.ToString());
                    value.Clear();
                }
                else if (c == '\n' || c == '\r')
                {
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                    {
                        i++;
                    }
                    EndRow(rows, row, value);
                    row = new List<string>();
                }
                else
                {
                    value.Append(c);
                }
            }
            EndRow(rows, row, value);
            return rows;
        }

        private static void EndRow(List<List<string>> rows, List<string> row, StringBuilder value)
        {
            row.Add(value.ToString());
            value.Clear();
            if (row.Count > 1 || row[0].Trim() != "")
            {
                rows.Add(row);
            }
        }
    }
}
