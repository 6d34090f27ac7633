/*
 * Loads the first sheet or table of an import file into a DataTable, choosing a reader by file
 * extension. .xlsx files go through ExcelDataReader, .xls files through the Jet OLE DB provider,
 * .csv files through CSV.CSVFileToDataSet, and .json files through JSON deserialization. Every
 * loader returns null on failure after logging the exception.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Globalization;
using System.IO;
using ExcelDataReader;
using MqUtilsNET;
using CyneZo;
using static MqUtilsNET.MqEventLog;

namespace RecordImporter
{
    public class FileLoader
    {

        /// <summary>
        /// The extension test is case-sensitive, so a path ending in ".XLSX" or any other extension
        /// leaves table null. trimValues applies to .xlsx and .xls output and is passed on to the
        /// CSV reader; JSON values are never trimmed.
        /// </summary>
        public static DataTable GetSrcData(string filePath, bool trimValues)
        {
            DataTable table = null;
            try
            {
                MqEventLog.LogInformationDebug("Starting to get data to import from the file: "+ filePath);
                switch (filePath)
                {
                    case { } when filePath.EndsWith(".xlsx"):
                        
                        table = GetSrcData_xlsx(filePath);
                        if (table != null)
                        {
                            if (trimValues)
                            {
                                VNDataTable.TrimAllValues(table);
                            }
                        }
                        break;

                    case { } when filePath.EndsWith(".xls"):
                        
                        table = GetSrcData_xls(filePath);
                        if (table != null) {
                                if (trimValues) {
                                    VNDataTable.TrimAllValues(table);
                                }
                        }
                        break;
                    case { } when filePath.EndsWith(".csv"):

                        table = GetSrcData_csv(filePath, trimValues);
                        break;
                    case { } when filePath.EndsWith(".json"):

                        table = GetSrcData_json(filePath);
                        break;
                }
               

                if(table == null) {
                    LogInformation("No data to import was found in the file: " + filePath);
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
            }

            return table;
        }
        /// <summary>
        /// Lets ExcelDataReader detect the workbook format from the stream and returns only the
        /// first worksheet.
        /// </summary>
        private static DataTable GetSrcData_xlsx(string filePath) {


            DataTable table = null;
            try
            {
                using (var stream = File.OpenRead(filePath))
                {
                    var reader = ExcelReaderFactory.CreateReader(stream);
                    LogInformationDebug("Excel Reader created");
                    // With UseHeaderRow, the first sheet row supplies the column names, so data
                    // rows start at the sheet's second row.
                    var conf = new ExcelDataSetConfiguration
                    {
                        ConfigureDataTable = _ => new ExcelDataTableConfiguration
                        {
                            UseHeaderRow = true
                        }
                    };
                    reader.Read();

                    var result = reader.AsDataSet(conf);
                    
                    LogInformationDebug("Excel Reader called As Data set");
                    if (result != null)
                    {
                        table=result.Tables[0];
                    }
                    else
                    {
                        LogInformationDebug("... but returns null");
                    }
                    stream.Close();
                }
            }
            catch (Exception ex)
            {
                LogInformationDebug("Could not open for read the file: " + filePath);
                LogError(ex);
            }

            return table;

        }
        /// <summary>
        /// HDR=Yes makes the first sheet row the column headers; the query reads the first table
        /// listed in the OLE DB schema, falling back to "Sheet1$".
        /// </summary>
        private static DataTable GetSrcData_xls(string filePath)
        {
            DataTable data;
            try
            {
                var connectionString = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + filePath +
                                       ";Extended Properties=\"Excel 8.0;IMEX=0;HDR=Yes\"";
                var con = new OleDbConnection(connectionString);

                con.Open();

                var worksheetname = "Sheet1$";
                var excelSchema = con.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, null);

                if (excelSchema != null && excelSchema.Rows.Count >= 0)
                {
                    worksheetname = excelSchema.Rows[0]["TABLE_NAME"].ToString();
                }

                var cmd = "SELECT * FROM [" + worksheetname + "]";

                var dAdapter = new OleDbDataAdapter(new OleDbCommand(cmd, con));

                //IMPORTANT for aaccent characters import.... 
                data = new DataTable()
                {
                    Locale = CultureInfo.CurrentCulture
                };
                dAdapter.Fill(data);
                con.Close();
            }
            catch (Exception ex)
            {
                LogError(ex);
                data = null;
            }


            return data;

        }

        /// <summary>
        /// Delegates parsing and trimming entirely to CSV.CSVFileToDataSet; an exception yields
        /// null.
        /// </summary>
        private static DataTable GetSrcData_csv(string filePath, bool trimValues)
        {
            DataTable data = null;
            try
            {
                data = CSV.CSVFileToDataSet(filePath,trimValues);
                
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
          

            return data;

        }

        /// <summary>
        /// Reads the whole file into memory and deserializes it as a single DataTable; invalid JSON
        /// yields null after logging.
        /// </summary>
        private static DataTable GetSrcData_json(string filepath)
        {
            DataTable data = null;
            try
            {
                data = VNString.JSON_Deserialize<DataTable>(File.ReadAllText(filepath));
            }
            catch (Exception ex)
            {
                LogError(ex);
            }

            return data;
        }

    }

}
