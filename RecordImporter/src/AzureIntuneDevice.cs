/*
 * Maps Intune managed devices, read through Microsoft Graph, onto AssetBase records for an import
 * rule. FillSpecificData copies a device's identity, hardware, operating system, MAC address and
 * dates into the asset, then resolves its user. GetCommonID gives the device Id. GetPageToImport
 * follows the page's NextPageRequest and returns false when there is no further page. Errors are
 * logged or passed to the rule or the connector rather than thrown.
 */
using Microsoft.Graph;
using MqCenCore;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using static MqCenCore.AssetBase;
using static MqUtilsNET.MqEventLog;

namespace RecordImporter
{
    /// <summary>
    /// Converts Intune's managed devices into AssetBase records and fetches the managed devices page
    /// by page. A device's primary user is the user account of its Intune user, found by external ID,
    /// then by e-mail.
    /// </summary>
    public class AzureIntuneDevice : AssetConverter<ManagedDevice, IDeviceManagementManagedDevicesCollectionPage>
    {
        /// <summary>
        /// The base gets the rule's session, while _session is the assets project's session, which
        /// the user lookups use.
        /// </summary>
        public AzureIntuneDevice(VNProject assetsProject, ImportRule importRule, AzureConnector connector) : base(importRule.Session, importRule)
        {
            _session = assetsProject.Session;
            _importRule = importRule;
            _connector = connector;
        }

        public override bool FillSpecificData(ManagedDevice assetSrc, AssetBase targetObject)
        {
            bool returnValue = false;
            try
            {
                // A null device or target leaves the result false with nothing written.
                if (assetSrc != null && targetObject != null)
                {
                    _importRule.Logger.LogInformation("assetSrc data:" + AzureImporter.PrintGraphData(assetSrc), EventLogLevel.General);
                    targetObject.ExternalID = assetSrc.Id;
                    targetObject.Name = assetSrc.DeviceName;
                    targetObject.SerialNumber = assetSrc.SerialNumber;
                    // DeviceName fills both the asset's Name and its ComputerName field.
                    targetObject.AdditionalData.Add(Asset.DtsFields.ComputerName, assetSrc.DeviceName);
                    targetObject.AdditionalData.Add(DtsFields.Manufacturer, assetSrc.Manufacturer);
                    targetObject.AdditionalData.Add(DtsFields.Model, assetSrc.Model);
                    targetObject.AdditionalData.Add(Asset.DtsFields.OSName, assetSrc.OperatingSystem);
                    targetObject.AdditionalData.Add(Asset.DtsFields.OSVersion, assetSrc.OsVersion);
                    targetObject.AdditionalData.Add(Asset.DtsFields.MAC_Address, assetSrc.WiFiMacAddress);
                    // Dates Intune does not report are left out. The DateTimeOffset's DateTime
                    // keeps the clock time and drops the offset.
                    if (assetSrc.EnrolledDateTime.HasValue)
                    {
                        targetObject.AdditionalData.Add(DtsFields.Source_Enrollment_Time, assetSrc.EnrolledDateTime.Value.DateTime);
                    }
                    if (assetSrc.LastSyncDateTime.HasValue)
                    {
                        targetObject.AdditionalData.Add(DtsFields.LastActiveTime, assetSrc.LastSyncDateTime.Value.DateTime);
                    }
                    SetPrimaryUser(assetSrc, targetObject);
                    returnValue = true;
                }
            }
            catch (Exception ex)
            {
                // Any exception makes the device count as not filled.
                MqEventLog.LogError(ex);
            }
            return returnValue;
        }

        public override string GetCommonID(ManagedDevice sourceEntity)
        {
            return sourceEntity.Id;
        }

        /// <summary>
        /// The managed devices of the page at the current page's next link; false when there is none
        /// or it could not be read.
        /// </summary>
        public override bool GetPageToImport(object param1, ref IDeviceManagementManagedDevicesCollectionPage param2, ref IList<ManagedDevice> nextPageToImport)
        {
            bool hasNextPage = false;
            try
            {
                // A null page, or one without NextPageRequest, returns false with no request made.
                if (param2?.NextPageRequest != null)
                {
                    Task<IDeviceManagementManagedDevicesCollectionPage> taskCollectionPage = param2.NextPageRequest.GetAsync();
                    string error = Connector.WaitForTask(taskCollectionPage, _session);
                    // A non-blank error is saved to the rule but does not stop a completed page
                    // from being used.
                    if (!string.IsNullOrWhiteSpace(error))
                    {
                        AzureImporter.SaveErrorsToRule(_importRule, "Intune devices page errors:" + error);
                    }
                    if (taskCollectionPage.Status == TaskStatus.RanToCompletion)
                    {
                        // The returned page itself is the device list handed back. hasNextPage is
                        // true only when it is not null.
                        nextPageToImport = taskCollectionPage.Result;
                        hasNextPage = nextPageToImport != null;
                    }
                    else if (taskCollectionPage.IsFaulted)
                    {
                        // Kept for the importer, as the connector keeps the first page's failure.
                        _connector.Exception = taskCollectionPage.Exception;
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return hasNextPage;
        }

        /// <summary>
        /// The device's Intune user becomes its primary user (the user account's ID) and one of its
        /// recent users (the e-mail); a user that matches no account is only logged.
        /// </summary>
        private void SetPrimaryUser(ManagedDevice assetSrc, AssetBase assetToImport)
        {
            try
            {
                UserAccount user = null;
                if (!string.IsNullOrEmpty(assetSrc.UserId))
                {
                    // The Intune user ID is matched against external IDs across all security
                    // types. The e-mail is tried only when that finds nobody.
                    user = _session.UserAccounts.FirstWithExternalID(assetSrc.UserId, UserAccount.SecurityType.AllTypes);
                }
                if (user == null && !string.IsNullOrEmpty(assetSrc.EmailAddress))
                {
                    user = _session.UserAccounts.FirstWithEmail(assetSrc.EmailAddress);
                }
                // PrimaryUser takes the account's ID as text. A device with neither a user ID nor
                // an e-mail is skipped without a log line.
                if (user != null)
                {
                    assetToImport.PrimaryUser = user.ID.ToString();
                }
                else if (!string.IsNullOrEmpty(assetSrc.UserId) || !string.IsNullOrEmpty(assetSrc.EmailAddress))
                {
                    _importRule.Logger.LogInformation("No user account for the user " + assetSrc.EmailAddress + " (" + assetSrc.UserId + ") of the device " + assetSrc.DeviceName, EventLogLevel.General);
                }
                // The e-mail goes into RecentUsers whether or not an account was found, even when
                // it is null or empty.
                assetToImport.RecentUsers.Add(assetSrc.EmailAddress);
            }
            catch (Exception ex)
            {
                // A failure here is only logged, so FillSpecificData still returns true.
                MqEventLog.LogError("Error on bringing the device's user" + ex, EventLogLevel.General);
            }
        }

        #region Properties and members definition
        public const int MAX_RESULTS_PER_QUERY_PAGE = 100; // The page size of the managed devices request (Top)

        /// <summary>
        /// Starts at MAX_RESULTS_PER_QUERY_PAGE and can be set per instance.
        /// </summary>
        public override int PageSize { get; set; } = MAX_RESULTS_PER_QUERY_PAGE;

        private readonly ImportRule _importRule;
        private readonly MqCensusSessionCore _session;
        private readonly AzureConnector _connector;
        #endregion
    }
}
