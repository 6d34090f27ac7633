using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MqUtilsNET
{
    /// <summary>
    /// The file moves of the importers: a file being processed is renamed "tmp_&lt;name&gt;" in its
    /// folder (so that listings show it in process), and a processed file is moved aside as
    /// "&lt;name&gt;_&lt;time&gt;&lt;extension&gt;.bak" in the same folder.
    /// </summary>
    public static class MqFileUtils
    {
        public const string TMP_PREFIX = "tmp_";
        public const string BACKUP_EXTENSION = "bak";

        /// <summary>
        /// Marks the file as being processed (renamed with the tmp_ prefix) and gives its new path;
        /// with restore, renames a marked file back and gives its first path. "" when the file is
        /// missing or can't be renamed.
        /// </summary>
        public static string TmpFile(string filePath, bool restore = false)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                {
                    return "";
                }
                string name = Path.GetFileName(filePath);
                string folder = Path.GetDirectoryName(filePath);
                if (restore)
                {
                    if (!name.StartsWith(TMP_PREFIX, StringComparison.OrdinalIgnoreCase))
                    {
                        return filePath;
                    }
                    string original = Path.Combine(folder, name.Substring(TMP_PREFIX.Length));
                    RenameFile(filePath, original);
                    return original;
                }
                string temp = Path.Combine(folder, TMP_PREFIX + name);
                RenameFile(filePath, temp);
                return temp;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return "";
            }
        }

        /// <summary>
        /// Moves the processed file aside in its folder: data.csv becomes data_20250131_120000_000.csv.bak.
        /// </summary>
        public static void Backup(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    string backup = Path.Combine(Path.GetDirectoryName(filePath), Path.GetFileNameWithoutExtension(filePath) + "_" +
                        DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + Path.GetExtension(filePath) + "." + BACKUP_EXTENSION);
                    RenameFile(filePath, backup);
                    MqEventLog.LogInformation("Backed up " + filePath + " as " + backup);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        public static void Backup(List<string> filePaths)
        {
            filePaths?.ForEach(Backup);
        }

        /// <summary>
        /// The newest file (by the time it was written) of the folder whose name starts with
        /// fileName and has the extension, other than the excluded path; null when there is none.
        /// </summary>
        public static FileInfo GetMostRecentFile(string folder, string fileName, string extension, string exclude)
        {
            if (!Directory.Exists(folder))
            {
                return null;
            }
            return new DirectoryInfo(folder).GetFiles(fileName + "*." + extension.TrimStart('.'))
                .Where(f => !string.Equals(f.FullName, Path.GetFullPath(exclude ?? "."), StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(f => f.LastWriteTime).FirstOrDefault();
        }

        /// <summary>
        /// Renames (moves) the file, replacing a file that has the new name (kept when the file to
        /// rename is missing).
        /// </summary>
        public static void RenameFile(string from, string to)
        {
            if (File.Exists(to) && File.Exists(from))
            {
                File.Delete(to);
            }
            File.Move(from, to);
        }
    }
}
