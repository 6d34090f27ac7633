using System.IO;
using MqUtilsNET;

namespace RalmeVik
{
    /// <summary>
    /// Prepares a connector's folder under the data export folder, where its exporter program
    /// (ExtConnector.EXPORTER_EXE) is installed and run.
    /// </summary>
    internal class ExtConnectorSetup
    {
        public void Setup(string connectorFolder)
        {
            if (!Directory.Exists(connectorFolder))
            {
                Directory.CreateDirectory(connectorFolder);
                MqEventLog.LogInformation("Made the connector's folder " + connectorFolder);
            }
        }
    }
}
