/*
 * Maps JAMF computer records onto asset records for a paged import driven by the AssetConverter
 * base class. GetPageToImport copies the parsed JAMFComputers list into the page to import.
 * FillSpecificData then sets the asset type, the external ID (the udid, also returned by
 * GetCommonID), name, model, serial number and managed flag, and links a user and an organization
 * when available. The processed counter carries state across calls: BeforeStartImport resets it to
 * zero, ValidateAdd copies the import's running total into it, and AfterPageImport compares it
 * with PageSize to decide whether paging goes on.
 */
using static RecordImporter.JAMFProvider;
using MqCenCore;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RecordImporter
{
    /// <summary>
    /// Keeps its own references to the session and rule, because the helpers below query user
    /// accounts and read the rule's organization.
    /// </summary>
    public class JAMFComputerConverter : AssetConverter<JAMFComputer, JAMFComputers>
    {
        private MqCensusSessionCore _session;
        private ImportRule _rule;
        /// <summary>
        /// Count of records processed so far in the current run, written by ValidateAdd and read by
        /// AfterPageImport.
        /// </summary>
        public int processed;

        public override int PageSize { get => base.PageSize; set => base.PageSize = value; }
        public JAMFComputerConverter(MqCensusSessionCore session, ImportRule importRule) : base(session, importRule)
        {
            _session = session;
            _rule = importRule;
        }

        public override string ToString()
        {
            return base.ToString();
        }

        public override bool Equals(object obj)
        {
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }



        public override bool BeforeStartImport(ImportProcess<JAMFComputer, AssetBase, JAMFComputers> importProcess)
        {
            // Reset before each run so that a count left over from an earlier run cannot make
            // AfterPageImport stop paging at once.
            processed = 0;
            MqEventLog.LogInformation("process:" + processed);
            base.BeforeStartImport(importProcess);
            return true;
        }
        /// <summary>
        /// Returns true for a null source and leaves the target untouched. Any exception while
        /// filling is logged at Information level and makes the result false.
        /// </summary>
        public override bool FillSpecificData(JAMFComputer sourceObj, AssetBase targetObject)
        {
            bool bRet = true;
            try
            {
                if (sourceObj != null)
                {
                    // The asset type is set first, from the model text.
                    SetAssetType(sourceObj, targetObject);

                    targetObject.ExternalID = sourceObj.udid;
                    // The computer name goes into both the ComputerName and the Name fields.
                    targetObject.AdditionalData.Add(Asset.DtsFields.ComputerName, sourceObj.name);
                    // The boolean managed flag is stored as a YesNo value rather than as a bool.
                    targetObject.AdditionalData.Add(Asset.DtsFields.Managed, (sourceObj.managed ? YesNo.Values.yes : YesNo.Values.no));
                    targetObject.AdditionalData.Add(Asset.DtsFields.Model, sourceObj.model);
                    targetObject.AdditionalData.Add(Asset.DtsFields.Name, sourceObj.name);
                    targetObject.AdditionalData.Add(Asset.DtsFields.SerialNumber, sourceObj.serial_number);
                    
                    // User lookup is skipped for a null or empty username, so such assets get no
                    // primary user from this step.
                    if (!String.IsNullOrEmpty(sourceObj.username))
                    {
                        SetUser(sourceObj, targetObject);
                    }
                   
                    // Only rules with an organization reach SetOrganization, and that method also
                    // requires a positive ID.
                    if(_rule.Organization != null)
                    {

                        SetOrganization(targetObject);

                    }

                    bRet = true;
                }
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc, MqEventLog.EventLogLevel.Information);
                bRet = false;
            }
            return bRet;
        }

        private void SetOrganization(AssetBase targetObject)
        {
            if (_rule.Organization.ID > 0)
                targetObject.AdditionalData.Add(Asset.DtsFields.Organization, _rule.Organization.ID);
        }

        private void SetAssetType(JAMFComputer sourceObj, AssetBase targetObject)
        {
            // Lower-casing makes the match case-insensitive: "MacBook Pro" becomes "macbook pro"
            // and matches the second case, giving 18. Cases are tried in order, and every model
            // that does not contain "macbook" gets 1.
            string model = sourceObj.model.ToLower();
            switch (model)
            {
                case var t when t.Contains("imac"):
                    targetObject.AssetType = 1;
                    break;
                case var t when t.Contains("macbook"):
                    targetObject.AssetType = 18;
                    break;
                case var t when t.Contains("mini"):
                    targetObject.AssetType = 1;
                    break;
                default:
                    targetObject.AssetType = 1;
                    break;
            }
        }

        /// <summary>
        /// Stores the found account's ID twice, as text in PrimaryUser and as a number in
        /// AllocatedToPerson; when no account matches, both fields keep their earlier values.
        /// </summary>
        private void SetUser(JAMFComputer sourceObj, AssetBase targetObject)
        {
            var personFound = FindUser(sourceObj.username);
            if (personFound != null)
            {
                targetObject.PrimaryUser = personFound.ID.ToString();
                targetObject.AllocatedToPerson = personFound.ID;
            }
        }

        /// <summary>
        /// Tries four lookups in turn (external ID, logon name, email, then any key) and stops at
        /// the first one that finds an account. A later lookup runs only when the earlier ones
        /// found nothing, so an exception in any of them is logged and null is returned.
        /// </summary>
        private UserAccount FindUser(string username)
        {
            UserAccount personFound = null;
            try
            {
                personFound = _session.UserAccounts.FirstWithExternalID(username, UserAccount.SecurityType.all);
                if (personFound == null)
                {
                    personFound = _session.UserAccounts.FirstWithLogonName(username, false);
                }
                if (personFound == null)
                {
                    personFound = _session.UserAccounts.FirstWithEmail(username, new UserAccount.SecurityType[] { });
                }
                if (personFound == null)
                {
                    personFound = _session.UserAccounts.FirstWithAnyKey(username, UserAccount.SecurityType.all);
                }
            }
            catch (Exception exc)
            {
                MqEventLog.LogError("Error on bringing User data" + exc, MqEventLog.EventLogLevel.Information);
            }
            return personFound;
        }

        public override bool ValidateAdd(JAMFComputer sourceObj, ImportProcess<JAMFComputer, AssetBase, JAMFComputers> importProcess)
        {
            // Takes the import's running total rather than a per-page count, so after three pages
            // of 50 records it holds 150.
            processed = importProcess.Progress.TotalProcessed;
            MqEventLog.LogInformation("set processed:" + processed);
            return base.ValidateAdd(sourceObj, importProcess);
        }

        public override int GetExternalIDField()
        {
            return base.GetExternalIDField();
        }

        /// <summary>
        /// Returning false ends the paging. With a PageSize of 100, a processed total of 100 or
        /// more stops after this page, while 99 lets the import go on.
        /// </summary>
        public override bool AfterPageImport(object param1, ref JAMFComputers param2)
        {
            bool bRet = true;
            MqEventLog.LogInformation("processed:" + processed + " pageSize" + PageSize);
            if (processed >= PageSize)
            {
                MqEventLog.LogInformation("stop After runing all the page");
                bRet = false;

            }
            return bRet;
        }

        /// <summary>
        /// The udid is the key that matches JAMF computers to existing assets; FillSpecificData
        /// writes the same value as ExternalID.
        /// </summary>
        public override string GetCommonID(JAMFComputer sourceEntity)
        {
            return sourceEntity.udid;
        }

        /// <summary>
        /// Builds a fresh list on each call, and a null param2 gives an empty page. The result is
        /// true whenever no exception occurs, and false after a logged exception.
        /// </summary>
        public override bool GetPageToImport(object param1, ref JAMFComputers param2, ref IList<JAMFComputer> nextPageToImport)
        {
            bool bRet = false;
            try
            {
                nextPageToImport = new List<JAMFComputer>();
                if (param2 != null)
                {
                    foreach (JAMFComputer p in param2.List)
                    {
                        nextPageToImport.Add(p);
                    }
                }

                if (nextPageToImport != null)
                {
                    bRet = true;
                }
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc, MqEventLog.EventLogLevel.Error);
            }
            return bRet;
        }
    }
}
