using System.Data;
using System.IO;
using MqUtilsNET;

namespace RecordImporter
{
    /// <summary>
    /// Converts the importers' files into other formats.
    /// </summary>
    public class Converter
    {
        /// <summary>
        /// Writes the CSV file's rows as an XML file (a DataSet of the table, with its schema) in the
        /// output folder, named as the parameters say; the additional fields become empty columns.
        /// </summary>
        public bool ConvertCSVToXML(string csvFilePath, ExtDataConversionParams parameters)
        {
            DataTable table = CSV.CSVFileToDataSet(csvFilePath, true);
            foreach (string field in parameters.AdditionalFields ?? new string[0])
            {
                if (!table.Columns.Contains(field))
                {
                    table.Columns.Add(field, typeof(string));
                }
            }
            string folder = parameters.OutputFolderPath ?? Path.GetDirectoryName(csvFilePath);
            string output = Path.Combine(folder, parameters.OutputFileName ?? Path.GetFileNameWithoutExtension(csvFilePath) + ".xml");
            Directory.CreateDirectory(folder);
            table.WriteXml(output, XmlWriteMode.WriteSchema);
            MqEventLog.LogInformation("Converted " + csvFilePath + " to " + output);
            return true;
        }
    }
}
