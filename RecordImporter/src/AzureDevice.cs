/*
 * Converts directory device records read through Microsoft Graph into asset records, and pages
 * through the device listing. The import framework calls GetPageToImport to fetch the next page,
 * GetCommonID to key each device, and FillSpecificData to copy fields. FillSpecificData calls
 * private helpers that each catch and log their own failures, so a failure in one helper does not
 * stop the others. SetOwner and SetUsers send extra Graph requests for each device through the
 * client built in the constructor, and block on them with Connector.WaitForTask. The owner lookup
 * runs before the registered-user lookup, so an owner matched to a local account takes the
 * PrimaryUser slot first.
 */
using Microsoft.Graph;
using MqCenCore;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using static MqCenCore.AssetBase;
using static MqUtilsNET.MqEventLog;

namespace RecordImporter
{
    public class AzureDevice : AssetConverter<Device, IGraphServiceDevicesCollectionPage>
    {
        // Constructor
        public AzureDevice(ImportRule importRule) : base(importRule.Session, importRule)
        {
            // The assets project is found by its template, and the session is taken from that
            // project, so FindUser's account lookups run against it.
            _assetsProject = importRule.Session.Projects.Get(VNProject.ProjTemplate.ptAssets);
            _session = _assetsProject.Session;
            _importRule = importRule;
            _connector = new AzureConnector(_importRule);
            // Built once here and reused by every owner and registered-user request that SetOwner
            // and SetUsers send, one pair per converted device.
            _graphSvcClient = _connector.GetGraphClient(false);
        }

        // Custom Fill for device entity
        public override bool FillSpecificData(Device assetSrc, AssetBase targetObject)
        {

            // Stays false when either argument is null or when a step in this method throws.
            // Exceptions inside the Set and Parse helpers are caught there, so they do not change
            // the result.
            bool returnValue = false;
            try
            {
                if (assetSrc != null && targetObject != null)
                {
                    MqEventLog.LogInformation("Converting: " + assetSrc.DeviceId, EventLogLevel.General);
                    // The full source device is written to the rule's logger before mapping, so
                    // the raw Graph data for each converted device is recorded.
                    string dataGraph = AzureImporter.PrintGraphData(assetSrc);
                    _importRule.Logger.LogInformation("assetSrc data:" + dataGraph, EventLogLevel.General);
                    // The Graph DeviceId serves as external ID, computer name and asset tag alike,
                    // and GetCommonID returns the same value, so the keys used for matching stay
                    // consistent.
                    targetObject.ExternalID = assetSrc.DeviceId;
                    targetObject.AdditionalData.Add(MqCenCore.Asset.DtsFields.ComputerName, assetSrc.DeviceId);
                    if (assetSrc.AdditionalData != null)
                    {
                        SetAddtionalData(assetSrc, targetObject);
                    }
                    // Sign-in time is written only when Graph supplied one; a missing value leaves
                    // LastActiveTime unset rather than writing a default.
                    if (assetSrc.ApproximateLastSignInDateTime.HasValue)
                    {
                        DateTimeOffset value = (DateTimeOffset)assetSrc.ApproximateLastSignInDateTime;
                        SetLastSign(value, targetObject);
                    }
                    targetObject.AdditionalData.Add(MqCenCore.Asset.DtsFields.Bios_Firmware_Version, assetSrc.DeviceVersion, string.Empty);
                    targetObject.Name = assetSrc.DisplayName;
                    targetObject.AssetTag = assetSrc.DeviceId;
                    // The same on-premises sync time is written again as ActiveTimes by
                    // SetActivesTimes at the end of this method.
                    targetObject.AdditionalData.Add(MqCenCore.Asset.DtsFields.Source_Timestamp, assetSrc.OnPremisesLastSyncDateTime, string.Empty);
                    targetObject.AdditionalData.Add(MqCenCore.Asset.DtsFields.OSName, assetSrc.OperatingSystem);
                    targetObject.AdditionalData.Add(MqCenCore.Asset.DtsFields.OSVersion, assetSrc.OperatingSystemVersion);
                    // Appends a numbered list of physical IDs to Notes. Notes is appended to
                    // rather than replaced, so filling the same target twice accumulates text.
                    ParsePhysicalIds(targetObject, assetSrc.PhysicalIds);
                    // SetOwner must run before SetUsers: it sets PrimaryUser from a matched local
                    // account, and SetUsers fills PrimaryUser only when it is still null.
                    if (assetSrc.RegisteredOwners != null)
                    {
                        SetOwner(targetObject, assetSrc);
                    }
                    if (assetSrc.RegisteredUsers != null)
                    {
                        SetUsers(assetSrc, targetObject);
                    }
                    SetActivesTimes(assetSrc, targetObject);
                    returnValue = true;
                }
            }
            catch (Exception ex)
            {

                MqEventLog.LogError(ex);
            }
            return returnValue;
        }

        /// <summary>
        /// Key used to match a source device against existing assets; it equals the ExternalID and
        /// AssetTag set in FillSpecificData.
        /// </summary>
        public override string GetCommonID(Device sourceEntity)
        {
            return sourceEntity.DeviceId;
        }

        /// <summary>
        /// param2 is the current Graph page; when it carries a next-page request, that request is
        /// awaited synchronously and its devices become nextPageToImport. Returns true only when
        /// nextPageToImport is non-null after this step; a null param2 or a thrown exception yields
        /// false.
        /// </summary>
        public override bool GetPageToImport(object param1, ref IGraphServiceDevicesCollectionPage param2, ref IList<Device> nextPageToImport)
        {
            bool hasNextPage = false;
            try
            {
                if (param2 != null)
                {
                    if (param2.NextPageRequest != null)
                    {
                        // @odata.nextLink not null
                        Task<IGraphServiceDevicesCollectionPage> taskCollectionPage = param2.NextPageRequest.GetAsync();
                        // Blocks for up to Connector.Max_Waiting in 100 ms polls; a faulted
                        // request comes back here as an error string instead of an exception.
                        string error = Connector.WaitForTask(taskCollectionPage);

                        if (!string.IsNullOrWhiteSpace(error))
                        {
                            // Request errors are stored on the import rule so they appear with
                            // that rule's results.
                            AzureImporter.SaveErrorsToRule(_importRule, string.Format("DoFullRequest errors:{0}", error));
                        }
                        // Only a completed task's Result is read, because reading Result on a
                        // faulted task would throw; a timed-out or faulted request leaves
                        // nextPageToImport as it was.
                        if (taskCollectionPage.Status == TaskStatus.RanToCompletion)
                        {
                            nextPageToImport = taskCollectionPage.Result;
                        }
                    }
                    if (nextPageToImport != null)
                    {
                        _importRule.Logger.LogInformation("GetPageToImport, SN of next page: PENDING", EventLogLevel.General);
                        hasNextPage = true;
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
        /// Every device is accepted; no filtering happens at add time.
        /// </summary>
        public override bool ValidateAdd(Device objectToAdd, ImportProcess<Device, AssetBase, IGraphServiceDevicesCollectionPage> importProcess)
        {
            return true;
        }

        #region Specific Fill Members
        /// <summary>
        /// Matches a Graph user to a local account, first by an external ID equal to the Graph
        /// object ID, then by email only when the ID lookup found nothing. Returns null when
        /// neither matches or a lookup throws.
        /// </summary>
        private UserAccount FindUser(User owner)
        {
            UserAccount userNew = null;
            try
            {
                if (owner.Id != null)
                {
                    userNew = _session.UserAccounts.FirstWithExternalID(owner.Id, UserAccount.SecurityType.AllTypes);
                }
                if (owner.Mail != null && userNew == null)
                {
                    userNew = _session.UserAccounts.FirstWithEmail(owner.Mail);
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError("Error on bringing User data" + e, EventLogLevel.General);
            }
            return userNew;
        }

        /// <summary>
        /// Example: IDs ["a", "b"] append "\nParsing PhysicalIds\n[0] text:a\n[1] text:b" to Notes.
        /// The text is built in full before Notes is touched, so a throw part way through,
        /// including one from a null list, leaves Notes unchanged.
        /// </summary>
        private void ParsePhysicalIds(AssetBase assetToImport, IEnumerable<string> physicalIds)
        {
            try
            {
                StringBuilder textSb = new StringBuilder();
                textSb.Append("\nParsing PhysicalIds");
                int index = 0;
                foreach (string element in physicalIds)
                {
                    string text = element.ToString();
                    textSb.Append(string.Concat(new object[]
                    {
                        "\n[",index,"] text:",text
                    }));
                    index++;
                }
                assetToImport.Notes += textSb.ToString();
            }
            catch (Exception ex)
            {

                MqEventLog.LogError(ex, EventLogLevel.Error);
            }
        }

        /// <summary>
        /// Stores the on-premises sync time, the same value FillSpecificData also stores as
        /// Source_Timestamp.
        /// </summary>
        private void SetActivesTimes(Device assetSrc, AssetBase assetToImport)
        {
            try
            {
                assetToImport.AdditionalData.Add(MqCenCore.Asset.DtsFields.ActiveTimes, assetSrc.OnPremisesLastSyncDateTime);

            }
            catch (Exception ex)
            {

                MqEventLog.LogError(ex, EventLogLevel.Error);
            }
        }

        /// <summary>
        /// Maps known keys of the device's untyped AdditionalData onto asset fields. Keys are
        /// matched case-sensitively, and null values and unknown keys are skipped. A throw, such as
        /// one from an unparsable date, is logged and ends the loop, so later keys in that call are
        /// not mapped.
        /// </summary>
        private void SetAddtionalData(Device assetSrc, AssetBase assetToImport)
        {
            try
            {
                foreach (KeyValuePair<string, object> element in assetSrc.AdditionalData)
                {
                    string key = element.Key;
                    if (element.Value != null)
                    {
                        string text = element.Value.ToString();
                        switch (key)
                        {
                            case "createdDateTime":
                                // Dates are parsed with en-US rules, so month-first text reads the
                                // same whatever the machine's locale. Unlike the other keys, this
                                // one has no empty-string check, so an empty value throws and
                                // stops the mapping.
                                assetToImport.AdditionalData.Add(DtsFields.Source_Enrollment_Time, DateTime.Parse(text, new System.Globalization.CultureInfo("en-US")));
                                continue;
                            case "deviceCategory":
                                if (string.IsNullOrEmpty(text))
                                {
                                    continue;
                                }
                                else
                                {
                                    // Category names are matched exactly and case-sensitively.
                                    // "Virtual Machine" only flags Is_Virtual and leaves AssetType
                                    // alone, and "IPad" makes the asset a tablet. Any other
                                    // non-empty category makes it a desktop and records the
                                    // category text as Assignee_Category.
                                    switch (text.ToString())
                                    {
                                        case "Virtual Machine":
                                            assetToImport.AdditionalData.Add(DtsFields.Is_Virtual, MqUtilsNET.YesNo.Values.Yes);
                                            break;
                                        case "IPad":
                                            assetToImport.AssetType = AssetTypes.Tablet;
                                            break;
                                        default:
                                            assetToImport.AssetType = AssetTypes.Desktop;
                                            assetToImport.AdditionalData.Add(DtsFields.Assignee_Category, text);
                                            break;
                                    }
                                    continue;
                                }
                            case "DomainName":
                                if (string.IsNullOrEmpty(text))
                                {
                                    continue;
                                }
                                assetToImport.AdditionalData.Add(DtsFields.Domain_Name, text);
                                continue;
                            case "managementType":
                                if (string.IsNullOrEmpty(text))
                                {
                                    continue;
                                }
                                assetToImport.AdditionalData.Add(DtsFields.Managed, text);
                                continue;
                            case "manufacturer":
                                if (string.IsNullOrEmpty(text))
                                {
                                    continue;
                                }
                                assetToImport.AdditionalData.Add(DtsFields.Manufacturer, text);
                                continue;
                            case "model":
                                if (string.IsNullOrEmpty(text))
                                {
                                    continue;
                                }
                                assetToImport.AdditionalData.Add(DtsFields.Model, text);
                                continue;
                            case "registrationDateTime":
                                if (string.IsNullOrEmpty(text))
                                {
                                    continue;
                                }
                                assetToImport.AdditionalData.Add(DtsFields.Last_Imported_Date, DateTime.Parse(text, new System.Globalization.CultureInfo("en-US")));
                                continue;
                            case "extensionAttributes":
                                if (string.IsNullOrEmpty(text))
                                {
                                    continue;
                                }
                                // The whole key/value pair is passed on, so AzureImporter unpacks
                                // the nested attributes from the original value rather than from
                                // the string checked above.
                                AzureImporter.ParseExtensionAttributes(assetToImport, element);
                                continue;
                            default:
                                continue;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, EventLogLevel.Error);
            }
        }

        /// <summary>
        /// DateTimeOffset.DateTime drops the offset, so the stored value is the clock time as
        /// reported by Graph, not converted to local time or UTC.
        /// </summary>
        private void SetLastSign(DateTimeOffset value, AssetBase assetToImport)
        {
            try
            {
                assetToImport.AdditionalData.Add(DtsFields.LastActiveTime, value.DateTime);

            }
            catch (Exception ex)
            {

                MqEventLog.LogError(ex, EventLogLevel.Error);
            }
        }

        /// <summary>
        /// Fetches the device's registered owners with a separate Graph request keyed by the
        /// directory object Id, not DeviceId. Only User entries with a non-empty mail are
        /// considered. While PrimaryUser is null, the first such owner is resolved through
        /// FindUser, and its local account ID, as a string, becomes PrimaryUser.
        /// </summary>
        private void SetOwner(AssetBase assetToImport, Device assetSrc)
        {
            try
            {
                Task<IDeviceRegisteredOwnersCollectionWithReferencesPage> taskGetOwner = _graphSvcClient.Devices[assetSrc.Id].RegisteredOwners.Request().GetAsync();
                Connector.WaitForTask(taskGetOwner);

                // Result is read only after completion; a timeout or fault leaves PrimaryUser
                // untouched.
                if (taskGetOwner.Status == TaskStatus.RanToCompletion &&
                    taskGetOwner.Result != null)
                {
                    // Convert the PagesList in DirectoryObject
                    foreach (User owner in taskGetOwner.Result.OfType<User>())
                    {
                        // Owners without a mail address are skipped, even though FindUser could
                        // match them by ID.
                        if (!string.IsNullOrEmpty(owner.Mail))
                        {
                            MqEventLog.LogInformation("Setting owner to:" + owner.DisplayName + " On device:" + assetSrc.DeviceId, EventLogLevel.General);
                            if (assetToImport.PrimaryUser == null)
                            {
                                UserAccount user = FindUser(owner);
                                assetToImport.PrimaryUser = user.ID.ToString();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError("Error on bringing Owner data" + ex, EventLogLevel.General);
            }
        }

        /// <summary>
        /// Unlike SetOwner, this stores the user's mail address in PrimaryUser rather than a local
        /// account ID, and only when no owner already filled it. Every registered user with a mail
        /// is appended to RecentUsers, so users A and B give PrimaryUser A (if it was unset) and
        /// RecentUsers A, B.
        /// </summary>
        private void SetUsers(Device assetSrc, AssetBase assetToImport)
        {
            try
            {
                Task<IDeviceRegisteredUsersCollectionWithReferencesPage> taskGetRegistered = _graphSvcClient.Devices[assetSrc.Id].RegisteredUsers.Request().GetAsync();
                // The session is passed so AzureImporter.CheckExceptions can use it when turning a
                // failure into the error text saved on the rule.
                string error = Connector.WaitForTask(taskGetRegistered, _session);

                if (!string.IsNullOrWhiteSpace(error))
                {
                    AzureImporter.SaveErrorsToRule(_importRule, string.Format("Set Users errors:{0}", error));
                }

                if (taskGetRegistered.Status == TaskStatus.RanToCompletion &&
                    taskGetRegistered.Result != null)
                {
                    // Convert the PagesList in DirectoryObject
                    foreach (User registered in taskGetRegistered.Result.OfType<User>())
                    {
                        if (!string.IsNullOrEmpty(registered.Mail))
                        {
                            MqEventLog.LogInformation("Setting owner to:" + registered.DisplayName + " On device:" + assetSrc.DeviceId, EventLogLevel.General);
                            if (assetToImport.PrimaryUser == null)
                            {
                                assetToImport.PrimaryUser = registered.Mail;
                            }

                            assetToImport.RecentUsers.Add(registered.Mail);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError("Error on bringing Owner data" + ex, EventLogLevel.General);
            }
        }
        #endregion
        #region Properties and members definition
        /// <summary>
        /// Default value for PageSize; the property is settable, so callers may choose another page
        /// size.
        /// </summary>
        public const int MAX_RESULTS_PER_QUERY_PAGE = 100; // Max number of results per page for Get Devices Azure request. Up to 999

        public override int PageSize { get; set; } = MAX_RESULTS_PER_QUERY_PAGE;

        private readonly VNProject _assetsProject;
        private readonly GraphServiceClient _graphSvcClient;
        private readonly ImportRule _importRule;
        private readonly MqCensusSessionCore _session;
        // Azure Device Connector
        private readonly AzureConnector _connector;
        #endregion
    }
}
