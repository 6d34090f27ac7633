using System.IO;

namespace MqUtilsNET
{
    /// <summary>
    /// Folders of the web parts of the installation, under the installation folder of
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
    }
}
