using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// Where an attachment's file is kept.
    /// </summary>
    public enum AttachmentSource
    {
        FileSystem = 1
    }

    /// <summary>
    /// A file attached to a record: a row of tblAttachments in the project's database (its
    /// CompositeID, the record's ID, the field, the category and the file's name), the file kept in
    /// the record's folder (see VNDtsAttachments.Folder). A file found in a folder (not stored) has
    /// CompositeID NOT_STORED and its full path as Name.
    /// </summary>
    public class VNAttachment
    {
        public const string TBL_ATTACHMENTS = "tblAttachments";
        public const int NOT_STORED = -1;
        public const int CATEGORY_FILE = 1;
        public const int CATEGORY_DISPLAY_PICTURE = 2;
        public const int CATEGORY_IMPORT_FILES = 3;

        public VNAttachment(VNProject project)
        {
            Project = project;
        }

        /// <summary>
        /// From a row of tblAttachments.
        /// </summary>
        public VNAttachment(DataRow row)
        {
            CompositeID = VNDataRow.GetL(row, "nCompositeID");
            ID = VNDataRow.GetL(row, "nID");
            FieldID = VNDataRow.GetL(row, "nFieldID");
            Category = VNDataRow.GetL(row, "nCategory");
            Name = VNDataRow.Get(row, "tAttachments");
            Created = VNDataRow.GetD(row, "dCreated");
        }

        public VNProject Project { get; }

        /// <summary>
        /// The record's ID.
        /// </summary>
        public int ID { get; set; }
        public int CompositeID { get; set; }
        public int FieldID { get; set; }
        public int Category { get; set; }
        public string Name { get; set; } = "";
        public string FilePath { get; set; } = "";
        public DateTime Created { get; set; }
        public AttachmentSource Source { get; } = AttachmentSource.FileSystem;

        /// <summary>
        /// Where the file of the field (by its global ID) is kept.
        /// </summary>
        public string Path(string fieldGID)
        {
            return System.IO.Path.Combine(VNDtsAttachments.Folder(Project, fieldGID, ID), System.IO.Path.GetFileName(Name));
        }
    }

    /// <summary>
    /// Attachments, in order. A name given to the finders matches an attachment's Name or the file
    /// name of its Name or FilePath.
    /// </summary>
    public class VNAttachmentCollection
    {
        private readonly VNProject _project;

        public VNAttachmentCollection(VNProject project)
        {
            _project = project;
        }

        public List<VNAttachment> Items { get; } = new List<VNAttachment>();

        public void Add(VNAttachment attachment)
        {
            Items.Add(attachment);
        }

        /// <summary>
        /// Adds the attachments whose file is not in the collection yet.
        /// </summary>
        public void Append(VNAttachmentCollection attachments)
        {
            foreach (VNAttachment attachment in attachments.Items.Where(a => !Items.Any(i => SameFile(i, a))))
            {
                Add(attachment);
            }
        }

        private static bool SameFile(VNAttachment a, VNAttachment b)
        {
            return a.FilePath != "" && string.Equals(System.IO.Path.GetFullPath(a.FilePath), System.IO.Path.GetFullPath(b.FilePath), StringComparison.Ordinal);
        }

        /// <summary>
        /// Loads the record's stored attachments of the category made at or after the time, each with
        /// the path of its file.
        /// </summary>
        public void Load(int recordID, int category, DateTime since = default(DateTime))
        {
            DataTable rows = _project.DataStore(VNDataStore.DataStoreType.Records).ExecuteQuery("SELECT * FROM [" + VNAttachment.TBL_ATTACHMENTS +
                "] WHERE [nID] = @p0 AND [nCategory] = @p1 ORDER BY [nCompositeID]", recordID, category).Tables[0];
            foreach (DataRow row in rows.Rows)
            {
                VNAttachment attachment = new VNAttachment(_project) { CompositeID = VNDataRow.GetL(row, "nCompositeID"), ID = recordID, FieldID = VNDataRow.GetL(row, "nFieldID"),
                    Category = category, Name = VNDataRow.Get(row, "tAttachments"), Created = VNDataRow.GetD(row, "dCreated") };
                if (attachment.Created >= since)
                {
                    Field field = _project.Fields.GetField(attachment.FieldID);
                    attachment.FilePath = attachment.Path(field?.GID ?? "");
                    Add(attachment);
                }
            }
        }

        private static bool Matches(VNAttachment attachment, string name)
        {
            return attachment.Name == name || System.IO.Path.GetFileName(attachment.Name) == name || (attachment.FilePath != "" && System.IO.Path.GetFileName(attachment.FilePath) == name);
        }

        public int GetIndex(string name)
        {
            return Items.FindIndex(a => Matches(a, name));
        }

        public bool Exists(string name)
        {
            return GetIndex(name) >= 0;
        }

        /// <summary>
        /// Takes the attachments of that name out of the collection; false when there were none.
        /// </summary>
        public bool Remove(string name)
        {
            return Items.RemoveAll(a => Matches(a, name)) > 0;
        }

        public void Remove(List<string> names)
        {
            names.ForEach(n => Remove(n));
        }

        /// <summary>
        /// Puts the attachment of that name first; false when there is none.
        /// </summary>
        public bool MakeFirst(string name)
        {
            int index = GetIndex(name);
            if (index < 0)
            {
                return false;
            }
            VNAttachment attachment = Items[index];
            Items.RemoveAt(index);
            Items.Insert(0, attachment);
            return true;
        }
    }

    /// <summary>
    /// The attachments of one field of one record. Files of the configurations project are kept in
    /// BRAVOVIOInstallationPaths.ConfigurationImportsFolder()/&lt;record ID&gt;, those of another
    /// project in &lt;server folder&gt;/&lt;project&gt;/Data/&lt;field GID&gt;/&lt;record ID&gt;.
    /// </summary>
    public class VNDtsAttachments
    {
        private readonly VNProject _project;
        private readonly Field _field;
        private readonly int _recordID;

        public VNDtsAttachments(VNProject project, Field field, int recordID)
        {
            _project = project;
            _field = field;
            _recordID = recordID;
        }

        public static string Folder(VNProject project, string fieldGID, int recordID)
        {
            string root = project == null || project.TemplateID == VNProject.ProjTemplate.Configurations ? BRAVOVIOInstallationPaths.ConfigurationImportsFolder()
                : System.IO.Path.Combine(BRAVOVIOInstallationPaths.ServerFolder(), project.Name, "Data", fieldGID ?? "");
            return System.IO.Path.Combine(root, recordID.ToString());
        }

        public string UploadPath => Folder(_project, _field?.GID, _recordID);

        private VNDataStore DataStore => _project.DataStore(VNDataStore.DataStoreType.Records);

        /// <summary>
        /// Stores the file (already copied into UploadPath) as the record's display picture and
        /// makes the field show it.
        /// </summary>
        public int AddDisplayPicture_LocalFile(string fileName)
        {
            int compositeID = Add(VNAttachment.CATEGORY_DISPLAY_PICTURE, fileName);
            if (_field != null)
            {
                _project.Records.GetRecord(_recordID, false).UpdateField(_field.ID, fileName, "Display picture " + fileName);
            }
            return compositeID;
        }

        /// <summary>
        /// Copies the file into UploadPath and stores it, under its file name, as a file attached to the record.
        /// </summary>
        public int AddFile(string filePath)
        {
            string fileName = System.IO.Path.GetFileName(filePath);
            Directory.CreateDirectory(UploadPath);
            File.Copy(filePath, System.IO.Path.Combine(UploadPath, fileName), true);
            return Add(VNAttachment.CATEGORY_FILE, fileName);
        }

        private int Add(int category, string fileName)
        {
            int compositeID = MqCenUtils.IfNullL(DataStore.ExecuteScalar("SELECT MAX([nCompositeID]) FROM [" + VNAttachment.TBL_ATTACHMENTS + "]")) + 1;
            DataStore.ExecuteNonQuery("INSERT INTO [" + VNAttachment.TBL_ATTACHMENTS + "] ([nCompositeID], [nID], [nFieldID], [nCategory], [tAttachments], [dCreated]) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)", -1,
                compositeID, _recordID, _field?.ID ?? 0, category, fileName, DateTime.Now);
            return compositeID;
        }

        /// <summary>
        /// Removes the stored attachment and its file.
        /// </summary>
        public void Remove(int compositeID)
        {
            VNDataRow row = DataStore.GetRow("SELECT * FROM [" + VNAttachment.TBL_ATTACHMENTS + "] WHERE [nCompositeID] = @p0", compositeID);
            if (row != null)
            {
                DeleteFile(row.Get("tAttachments"));
                DataStore.ExecuteNonQuery("DELETE FROM [" + VNAttachment.TBL_ATTACHMENTS + "] WHERE [nCompositeID] = @p0", -1, compositeID);
            }
        }

        /// <summary>
        /// Removes the record's attachments of the file (given by name or path), and the file when it
        /// is kept in the record's folder.
        /// </summary>
        public void Remove(string fileNameOrPath)
        {
            string name = System.IO.Path.GetFileName(fileNameOrPath ?? "");
            DeleteFile(name);
            DataStore.ExecuteNonQuery("DELETE FROM [" + VNAttachment.TBL_ATTACHMENTS + "] WHERE [nID] = @p0 AND [tAttachments] = @p1", -1, _recordID, name);
        }

        private void DeleteFile(string name)
        {
            string path = System.IO.Path.Combine(UploadPath, System.IO.Path.GetFileName(name));
            if (name != "" && File.Exists(path))
            {
                File.Delete(path);
            }
        }
    }
}
