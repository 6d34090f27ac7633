using System;
using System.Collections.Generic;
using System.IO;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// The logon info file of the services: which user they log on as and which session file says where
    /// the data stores are. It holds "name=value" lines, # starts a comment:
    /// <code>
    /// User=Administrator
    /// CenSessionFile=Session.txt
    /// </code>
    /// A relative CenSessionFile is taken from the logon info file's folder. A file that is missing or
    /// can't be read is logged and leaves both values empty, so opening a session with them fails.
    /// </summary>
    public class VNLogonInfoFile
    {
        public const string FILE_NAME = "ServiceLogonInfo.txt";
        public const string ENV_LOGON_INFO_FILE = "MQ_LOGON_INFO_FILE";

        public VNLogonInfoFile(string path)
        {
            Dictionary<string, string> values = ReadValues(path);
            User = values.TryGetValue("User", out string user) ? user : "";
            if (values.TryGetValue("CenSessionFile", out string sessionFile) && sessionFile != "")
            {
                CenSessionFile = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), sessionFile);
            }
        }

        public string User { get; } = "";
        public string CenSessionFile { get; } = "";

        /// <summary>
        /// The file named by the environment variable MQ_LOGON_INFO_FILE or, without it,
        /// ServiceLogonInfo.txt in the installation folder.
        /// </summary>
        public static string GetServiceLogonInfoFile()
        {
            string path = Environment.GetEnvironmentVariable(ENV_LOGON_INFO_FILE);
            return string.IsNullOrWhiteSpace(path) ? Path.Combine(BRAVOVIOInstallationPaths.InstallationFolder(), FILE_NAME) : path;
        }

        /// <summary>
        /// The "name=value" lines of a logon info or session file, names compared without case; an empty
        /// dictionary when the file can't be read.
        /// </summary>
        public static Dictionary<string, string> ReadValues(string path)
        {
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    int separator = line.IndexOf('=');
                    if (!line.TrimStart().StartsWith("#") && separator > 0)
                    {
                        values[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError("Can't read the file " + path + ": " + ex.Message);
            }
            return values;
        }
    }
}
