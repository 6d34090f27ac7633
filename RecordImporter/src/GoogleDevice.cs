using System;
using System.Linq;
using Google.Apis.Admin.Directory.directory_v1.Data;
using MqCenCore;
using MqUtilsNET;

namespace RecordImporter
{
    /// <summary>
    /// A ChromeOS device of the rule's Google tenant as the program sees it: whether it is in the OUs
    /// the rule imports from, the asset values it takes (the annotated fields that Google lets an
    /// admin write), and the link of an asset record to it.
    /// </summary>
    public class GoogleDevice
    {
        private readonly ImportRule _importRule;
        private readonly MqCensusSessionCore _session;

        /// <summary>
        /// Without a device (none was read from Google), a new one that only carries what is loaded into it.
        /// </summary>
        public GoogleDevice(ChromeOsDevice device, ImportRule importRule, MqCensusSessionCore session)
        {
            Device = device ?? new ChromeOsDevice();
            _importRule = importRule;
            _session = session;
        }

        public ChromeOsDevice Device { get; }

        /// <summary>
        /// Whether the device's OU is one of the rule's top OUs (Source_Filter_1) or inside one,
        /// compared without case and without the slashes at the ends; any OU is when the rule names none
        /// (or names the root "/").
        /// </summary>
        public bool IsInValidOU()
        {
            string deviceOU = (Device.OrgUnitPath ?? "").Trim('/');
            var topOUs = new MultiChoiceValues(_importRule.Source_Filter_1).Values.Select(ou => ou.Trim().Trim('/')).ToList();
            return topOUs.Count == 0 || topOUs.Any(ou => ou == "" || string.Equals(deviceOU, ou, StringComparison.OrdinalIgnoreCase) ||
                deviceOU.StartsWith(ou + "/", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Loads into the device the asset's values of the fields that Google lets an admin write: the
        /// asset tag (annotatedAssetId), the location's full name (annotatedLocation), the user (the
        /// allocated person's e-mail, else the primary user, else the top console user:
        /// annotatedUser) and, with includeNotes, the notes. With onlyIfGoogleValueEmpty a value goes
        /// only where the device has none. True when a value was loaded that the device didn't have.
        /// </summary>
        public bool LoadFromAsset_ToUpdateInGoogle(AssetBase asset, bool includeNotes, bool onlyIfGoogleValueEmpty)
        {
            bool changed = false;
            string Load(string googleValue, string assetValue)
            {
                assetValue = (assetValue ?? "").Trim();
                if (assetValue == "" || assetValue == (googleValue ?? "") || (onlyIfGoogleValueEmpty && !string.IsNullOrEmpty(googleValue)))
                {
                    return googleValue;
                }
                changed = true;
                return assetValue;
            }

            Device.AnnotatedAssetId = Load(Device.AnnotatedAssetId, asset.AssetTag);
            if (asset.Location > 0)
            {
                Device.AnnotatedLocation = Load(Device.AnnotatedLocation, new VNLocation(_session, asset.Location).ResolveFullName());
            }
            string user = asset.AllocatedToPerson > 0 ? _session.UserAccounts.Get(asset.AllocatedToPerson)?.DtsRecUser.GetFieldValueS(UserAccount.DtsFields.Email_1) : "";
            if (string.IsNullOrWhiteSpace(user))
            {
                user = string.IsNullOrWhiteSpace(asset.PrimaryUser) ? asset.AdditionalData.GetValueS(Asset.DtsFields.Top_Console_User) : asset.PrimaryUser;
            }
            Device.AnnotatedUser = Load(Device.AnnotatedUser, user);
            if (includeNotes)
            {
                Device.Notes = Load(Device.Notes, asset.Notes);
            }
            MqEventLog.LogInformation("Device " + Device.DeviceId + " (SN " + asset.SerialNumber + ") " + (changed ? "takes values of the asset " + asset.ID : "has the asset's values already"),
                MqEventLog.EventLogLevel.DBG_DISPLAY);
            return changed;
        }

        /// <summary>
        /// Adds the values that link an asset record to this device: the rule as its integration
        /// source, ChromeOS as its source type and the device's ID as its external ID.
        /// </summary>
        public void LinkToVZAsset(FieldValueCollection values)
        {
            values.Add(Asset.DtsFields.IntegrationSource, _importRule.ID, "Linked to Google");
            values.Add(Asset.DtsFields.Source_Type, (int)SourceTypeFieldValues.ChromeOS, "Linked to Google");
            values.Add(Asset.DtsFields.ExternalID, Device.DeviceId, "Linked to Google");
        }
    }
}
