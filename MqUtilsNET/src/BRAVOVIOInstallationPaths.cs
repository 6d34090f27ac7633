using System;
using System.IO;

namespace MqUtilsNET
{
    /// <summary>
    /// Folders of the installation. The root is the environment variable MQ_INSTALL_FOLDER or, without
    /// it, the folder of the running program.
    /// </summary>
    public static class BRAVOVIOInstallationPaths
    {
        public static string InstallationFolder()
        {
            string folder = Environment.GetEnvironmentVariable("MQ_INSTALL_FOLDER");
            return string.IsNullOrWhiteSpace(folder) ? AppDomain.CurrentDomain.BaseDirectory : folder;
        }

        public static string ToolsFolder()
        {
            return Path.Combine(InstallationFolder(), "Tools");
        }

        /// <summary>
        /// The server's folder, where the configuration's data and the logs are kept.
        /// </summary>
        public static string ServerFolder()
        {
            return Path.Combine(InstallationFolder(), "ConnectServer");
        }

        /// <summary>
        /// The root folder of the web site that the web parts (/connect) are under.
        /// </summary>
        public static string DefaultVDRootFolder()
        {
            return Path.Combine(InstallationFolder(), "wwwroot");
        }

        /// <summary>
        /// The files attached to configuration items, a folder for each item's ID.
        /// </summary>
        public static string ConfigurationImportsFolder()
        {
            return Path.Combine(ServerFolder(), "Configuration", "Data", "Import Files");
        }

        /// <summary>
        /// The files the importers read, in a folder for each configuration item.
        /// </summary>
        public static string ImportsFolder()
        {
            return ConfigurationImportsFolder();
        }

        /// <summary>
        /// Where outside systems leave files for an import rule to pick up, a folder for each rule's ID.
        /// </summary>
        public static string ExternalImportsFolder()
        {
            return Path.Combine(InstallationFolder(), "External Imports");
        }

        /// <summary>
        /// The files shared by the program's parts, such as the monthly logon files (MqLogons*.csv).
        /// </summary>
        public static string CommonFilesMQFolder()
        {
            return Path.Combine(InstallationFolder(), "Common Files", "MQ");
        }
    }
}
