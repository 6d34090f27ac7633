// Stand-in for the ADODB COM library (see Connection.cs): Stream, a text stream a Recordset can be
// opened from when it holds a recordset persisted as XML (ADO's adPersistXML rowset format).
using System;
using System.Data;
using System.Linq;
using System.Xml.Linq;

namespace ADODB
{
    public class Stream
    {
        private string _text = "";

        public int Position { get; set; }

        public void Open()
        {
            _text = "";
            Position = 0;
        }

        public void WriteText(string Data)
        {
            _text = _text.Substring(0, Math.Min(Position, _text.Length)) + Data;
            Position = _text.Length;
        }

        public string ReadText()
        {
            string text = _text.Substring(Math.Min(Position, _text.Length));
            Position = _text.Length;
            return text;
        }

        public void Close()
        {
            _text = "";
            Position = 0;
        }

        /// <summary>
        /// The persisted recordset from the current position: its columns (s:AttributeType, in order)
        /// and rows (z:row, a missing attribute being null), values as text.
        /// </summary>
        internal DataTable ReadRecordset()
        {
            XNamespace s = "uuid:BDC6E3F0-6DA3-11d1-A2A3-00AA00C14882", z = "#RowsetSchema";
            XDocument doc = XDocument.Parse(ReadText());
            DataTable table = new DataTable();
            foreach (XElement column in doc.Descendants(s + "AttributeType"))
            {
                table.Columns.Add((string)column.Attribute("name"), typeof(string));
            }
            foreach (XElement row in doc.Descendants(z + "row"))
            {
                table.Rows.Add(table.Columns.Cast<DataColumn>().Select(c => (object)(string)row.Attribute(c.ColumnName) ?? DBNull.Value).ToArray());
            }
            return table;
        }
    }
}
