using System;
using System.Collections.Generic;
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
    /// batch with a CREATE TABLE runs only when its table is missing, one that begins with ALTER TABLE
    /// .. ADD only when the first column it adds is missing, so the set-up can run again at any time.
    /// The definitions database gets Definitions.sql, the licence database (when the session file names
    /// one) Licenses.sql; each project in tblProjects gets Project.sql in
    /// its own database, then the script of its template (its fields and tables), and its records
    /// table a pool of IDs.
    /// </summary>
    public class ApplicationSetup
    {
        /// <summary>
        /// The scripts of the templates whose fields and tables the program's own code uses.
        /// </summary>
        public static readonly Dictionary<VNProject.ProjTemplate, string> TemplateScripts = new Dictionary<VNProject.ProjTemplate, string>
        {
            [VNProject.ProjTemplate.Assets] = "Assets.sql",
            [VNProject.ProjTemplate.Users] = "Users.sql",
            [VNProject.ProjTemplate.Configurations] = "Configurations.sql",
            [VNProject.ProjTemplate.MailServices] = "Configurations.sql",
            [VNProject.ProjTemplate.Action] = "Actions.sql",
            [VNProject.ProjTemplate.HelpDesk] = "HelpDesk.sql",
            [VNProject.ProjTemplate.CMActions] = "ChangeRequests.sql",
            [VNProject.ProjTemplate.Transactions] = "Transactions.sql",
            [VNProject.ProjTemplate.SWInventory] = "SWInventory.sql",
            [VNProject.ProjTemplate.ConfigurationSetup] = "ConfigurationItems.sql"
        };

        public void Setup(SetupParams setupParams)
        {
            VNLogonInfoFile info = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
            VNDataStoreCollection dataStores = MqCensusSessionCore.ReadDataStores(info.CenSessionFile);
            VNDataStore def = dataStores.Get(VNDataStore.DataStoreType.cenDef);
            if (def == null)
            {
                MqEventLog.LogWarning("Set-up: the session file " + info.CenSessionFile + " names no definitions data store.");
                return;
            }
            ApplyScript(def, "Definitions.sql");
            VNDataStore license = dataStores.Get(VNDataStore.DataStoreType.License);
            if (license != null)
            {
                ApplyScript(license, "Licenses.sql");
            }
            DataSet projects = def.ExecuteQuery("SELECT [tDatabase], [tMainDataTable], [nTemplateID] FROM [" + VNProjectCollection.TBL_PROJECTS + "]");
            foreach (DataRow project in projects.Tables[0].Rows)
            {
                VNDataStore projectDS = new VNDataStore(def.ConnectionString, VNDataRow.Get(project, "tDatabase"));
                ApplyScript(projectDS, "Project.sql");
                if (TemplateScripts.TryGetValue((VNProject.ProjTemplate)VNDataRow.GetL(project, "nTemplateID"), out string templateScript))
                {
                    ApplyScript(projectDS, templateScript);
                }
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
                Match add = Regex.Match(batch, @"^(\s*--.*\n)*\s*ALTER\s+TABLE\s+\[([^\]]+)\]\s+ADD\s+\[([^\]]+)\]", RegexOptions.IgnoreCase);
                if (batch.Trim() != "" && !(create.Success && ds.GetTable(create.Groups[1].Value).Exists())
                    && !(add.Success && ds.GetTable(add.Groups[2].Value).FieldExists(add.Groups[3].Value)))
                {
                    ds.ExecuteNonQuery(batch);
                }
            }
        }
    }
}
