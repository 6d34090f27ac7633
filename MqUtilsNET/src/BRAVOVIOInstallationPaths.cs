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

        /// <summary>
        /// The files of the configurations' imports, a folder for each configuration.
        /// </summary>
        public static string ConfigurationImportsFolder()
        {
            return Path.Combine(InstallationFolder(), "ConfigurationImports");
        }

        public static string ToolsFolder()
        {
            return Path.Combine(InstallationFolder(), "Tools");
        }
    }
}
