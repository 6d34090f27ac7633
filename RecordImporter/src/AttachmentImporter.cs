/*
 * Copies picture files from one server import folder into record attachments and sets each one as
 * the record's display picture. ImportPictures lists image files by extension. ImportOneFile maps
 * each file name to a record ID through GetRecIDFromFile, copies the file into that record's
 * upload path and registers it. IDs are resolved only for a People project; for other projects no
 * file is attached.
 */
using MqCenCore;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyneZo;

namespace RecordImporter
{
    public class AttachmentImporter
    {
        private readonly MqCensusSessionCore _session;
        VNProject _importToProject;
        public AttachmentImporter(VNProject importToProject)
        {
            _importToProject = importToProject;
            _session = importToProject.Session;
        }

        public bool ImportPictures()
        {
            bool pass = false;
            try
            {

                // Pictures
                string importFilesSubfolder = Path.Combine(_session.ServerLocation, "Configuration", "Data", "Import Files", ConfigurationSetupData.WELL_KNOW_ITEM_ID.IMPORT_USERS_FROM_EXCEL.ToString(), "Pictures");
                Field fieldDispPic = _importToProject.Fields.GetField("DisplayPic", true);
                // The extension match ignores case, so .JPG counts. Subfolders are not searched.
                var extensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tiff", ".webp" };
                var pictureFiles = Directory.EnumerateFiles(importFilesSubfolder, "*.*", SearchOption.TopDirectoryOnly)
                                    .Where(file => extensions.Contains(Path.GetExtension(file)));

                foreach (var file in pictureFiles)
                {
                    ImportOneFile(file, fieldDispPic);
                }
                // Set to true once the loop ends, even if single files failed, because
                // ImportOneFile catches and logs its own errors.
                pass = true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return pass;
        }
        private bool ImportOneFile(string filePath, Field dispPictureField)
        {
            bool pass = false;
            try
            {
                int recID = GetRecIDFromFile(filePath);
                if (recID > 0)
                {
                    var vndts = new VNDtsAttachments(_importToProject, dispPictureField, recID);
                    string fileName = Path.GetFileName(filePath);
                    string destFilePath = Path.Combine(vndts.UploadPath, fileName);
                    Directory.CreateDirectory(vndts.UploadPath);
                    // Overwrites any file with the same name already in the upload path.
                    File.Copy(filePath, destFilePath, true);
                    vndts.AddDisplayPicture_LocalFile(fileName);
                }

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return pass;
        }

        /// <summary>
        /// The file name without its extension is tried first as the email of a parent or student
        /// account, then as a user ID within organization 0. Returns 0 when neither matches or the
        /// project is not People.
        /// </summary>
        private int GetRecIDFromFile(string filePath)
        {
            int recID = 0;
            try
            {
                string baseFileName = Path.GetFileNameWithoutExtension(filePath);
                if (_importToProject.TemplateID == VNProject.ProjTemplate.People)
                {
                    UserAccount user = _session.UserAccounts.FirstWithEmail(baseFileName, UserAccount.SecurityType.PARENT, UserAccount.SecurityType.STUDENT);
                    if (user != null)
                    {
                        recID = user.ID;
                    }
                    else
                    {
                        user = _session.UserAccounts.FirstWithIDWithinOrganization(baseFileName, 0);
                        if (user != null)
                        {
                            recID = user.ID;
                        }
                        else
                        {
                            MqEventLog.LogInformationDebug(string.Format("Could not find a valid user for the attachment: {0}", baseFileName));
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return recID;
        }

    }
}
