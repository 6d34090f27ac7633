using System;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// Brings the databases named by the service logon info file's session file up to the program's
    /// schema: the scripts in Schema/ (embedded in this assembly), batches separated by GO lines. A
    /// CREATE TABLE runs only when its table is missing, so the set-up can run again at any time. The
    /// definitions database gets Definitions.sql; each project in tblProjects gets Project.sql in its
    /// own database and its records table a pool of IDs.
    /// </summary>
    public class ApplicationSetup
    {
        public void Setup(SetupParams setupParams)
        {
            VNLogonInfoFile info = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
            VNDataStore def = MqCensusSessionCore.ReadDataStores(info.CenSessionFile).Get(VNDataStore.DataStoreType.cenDef);
            if (def == null)
            {
                MqEventLog.LogWarning("Set-up: the session file " + info.CenSessionFile + " names no definitions data store.");
                return;
            }
            ApplyScript(def, "Definitions.sql");
            DataSet projects = def.ExecuteQuery("SELECT [tDatabase], [tMainDataTable] FROM [" + VNProjectCollection.TBL_PROJECTS + "]");
            foreach (DataRow project in projects.Tables[0].Rows)
            {
                VNDataStore projectDS = new VNDataStore(def.ConnectionString, VNDataRow.Get(project, "tDatabase"));
                ApplyScript(projectDS, "Project.sql");
                string mainTable = VNDataRow.Get(project, "tMainDataTable");
                IDGenerator.Add(mainTable == "" ? VNProject.DEFAULT_MAIN_DATA_TABLE : mainTable, projectDS);
            }
            MqEventLog.LogInformation("Set-up done for " + def.DatabaseFullName + " and " + projects.Tables[0].Rows.Count + " projects.");
        }

        public static string GetScript(string name)
        {
            using (Stream stream = typeof(ApplicationSetup).Assembly.GetManifestResourceStream("MqCenCore.Schema." + name))
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        public static void ApplyScript(VNDataStore ds, string name)
        {
            foreach (string batch in Regex.Split(GetScript(name), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                Match create = Regex.Match(batch, @"CREATE\s+TABLE\s+\[([^\]]+)\]", RegexOptions.IgnoreCase);
                if (batch.Trim() != "" && !(create.Success && ds.GetTable(create.Groups[1].Value).Exists()))
                {
                    ds.ExecuteNonQuery(batch);
                }
            }
        }
    }
}
