using System.IO;

namespace MqUtilsNET
{
    /// <summary>
    /// Folders of the web parts and the connectors of the installation, under the installation folder of
    /// BRAVOVIOInstallationPaths.
    /// </summary>
    public static class VIZORInstallationPaths
    {
        /// <summary>
        /// The HTML templates that the web parts fill.
        /// </summary>
        public static string WebTemplatesFolder()
        {
            return Path.Combine(BRAVOVIOInstallationPaths.InstallationFolder(), "WebTemplates");
        }

        /// <summary>
        /// The connectors to outside systems, a folder for each with its exporter program.
        /// </summary>
        public static string DataExportFolder()
        {
            return Path.Combine(BRAVOVIOInstallationPaths.InstallationFolder(), "Data Export");
        }
    }
}
