/*
 * Declares an empty public class that holds no state and defines no behaviour.
 */
using MqCenCore;
using MqUtilsNET;

namespace RecordImporter
{
    public class SCCMSoftwareInstallation
    {
    }
}
