using System;
using System.Data;
using System.Linq;
using System.Xml.Linq;
using CyneZo;
using MqCenCore;
using MqUtilsNET;

namespace MqCenX20
{
    public interface IMqRecordsMgr
    {
        string GetInfo(ref int recordID, ref string fieldNames, object reserved, object options);
        bool Update(ref string fieldValues, ref int recordID, ref bool isMonochrome, bool option1, bool option2, ref bool redirected);
    }

    public interface IMqERecordsMgr
    {
        object GetValueOfField(int recordID, string fieldName);
    }

    /// <summary>
    /// The desktop's records manager of a project, over the project's records.
    /// </summary>
    public class CMqRecordsMgr : IMqRecordsMgr, IMqERecordsMgr
    {
        private const string NS_SCHEMA = "uuid:BDC6E3F0-6DA3-11d1-A2A3-00AA00C14882";
        private const string NS_ROWSET = "urn:schemas-microsoft-com:rowset";
        private const string NS_ROW = "#RowsetSchema";

        private readonly VNProject _project;

        public CMqRecordsMgr(VNProject project)
        {
            _project = project;
        }

        private DataRow ReadRow(int recordID)
        {
            DataTable table = _project.DataStore(VNDataStore.DataStoreType.Records).ExecuteQuery(
                "SELECT * FROM " + MqCenUtils.BracketString(_project.MainDataTable) + " WHERE [" + DtsRecordCollection.FLD_ID + "] = @p0", recordID).Tables[0];
            return table.Rows.Count > 0 ? table.Rows[0] : null;
        }

        /// <summary>
        /// The record's fields named in fieldNames (column names separated by ';'), in that order, as
        /// ADO's persisted XML of a one-row recordset; "" when there is no such record. reserved and
        /// options are the desktop's optional arguments, not used here.
        /// </summary>
        public string GetInfo(ref int recordID, ref string fieldNames, object reserved, object options)
        {
            DataRow row = ReadRow(recordID);
            if (row == null)
            {
                return "";
            }
            XNamespace s = NS_SCHEMA, rs = NS_ROWSET, z = NS_ROW;
            string[] names = fieldNames.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            XElement schema = new XElement(s + "ElementType", new XAttribute("name", "row"),
                names.Select((name, i) => new XElement(s + "AttributeType", new XAttribute("name", name), new XAttribute(rs + "number", i + 1))));
            XElement data = new XElement(z + "row",
                names.Where(name => !MqCenUtils.IsNullOrEmpty(VNDataRow.Get(row, name))).Select(name => new XAttribute(name, VNDataRow.Get(row, name))));
            return new XElement("xml", new XAttribute(XNamespace.Xmlns + "s", NS_SCHEMA), new XAttribute(XNamespace.Xmlns + "rs", NS_ROWSET),
                new XAttribute(XNamespace.Xmlns + "z", NS_ROW), new XElement(s + "Schema", new XAttribute("id", "RowsetSchema"), schema),
                new XElement(rs + "data", data)).ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Writes "fieldID=value;fieldID=value" (values URL-encoded) into the record; false when that
        /// failed. The desktop's option flags are not used here, and a record is never redirected.
        /// </summary>
        public bool Update(ref string fieldValues, ref int recordID, ref bool isMonochrome, bool option1, bool option2, ref bool redirected)
        {
            redirected = false;
            FieldValueCollection values = _project.FieldValuesToSave();
            foreach (string pair in fieldValues.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int at = pair.IndexOf('=');
                if (at > 0)
                {
                    values.Add(MqCenUtils.IfNullL(pair.Substring(0, at)), Uri.UnescapeDataString(pair.Substring(at + 1)));
                }
            }
            return _project.Records.Update(new[] { recordID }, values);
        }

        /// <summary>
        /// The value of the record's column, null when there is no such record or column.
        /// </summary>
        public object GetValueOfField(int recordID, string fieldName)
        {
            DataRow row = ReadRow(recordID);
            return row != null && row.Table.Columns.Contains(fieldName) ? row[fieldName] : null;
        }
    }
}
