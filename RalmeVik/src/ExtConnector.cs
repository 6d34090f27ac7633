/*
 * Names that connectors share: the exporter executable and a configuration field.
 */
using MqUtilsNET;

namespace RalmeVik
{
    internal class ExtConnector
    {
        public const string EXPORTER_EXE = "VNExtConnector.exe";
        public const string FLD_USE_LOCAL_CONNECTOR = "UseLocalConnector";
    }
}
