// Stand-in for Google's Admin SDK Directory API v1 client (see DirectoryService.cs): the resources of the
// Directory API that the program reads and sends, with the properties it uses and the JSON names that the
// API gives them. Fields the API writes as an int64 string ("commandId") are read into a long.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Google.Apis.Admin.Directory.directory_v1.Data
{
    /// <summary>
    /// Unlike the client library's data classes, the classes here have no ETag or Kind property and
    /// do not implement IDirectResponseSchema.
    /// </summary>
    public class ChromeOsDevices
    {
        [JsonProperty("chromeosdevices")]
        public virtual IList<ChromeOsDevice> Chromeosdevices { get; set; }

        [JsonProperty("nextPageToken")]
        public virtual string NextPageToken { get; set; }
    }

    public class ChromeOsDevice
    {
        [JsonProperty("activeTimeRanges")]
        public virtual IList<ActiveTimeRangesData> ActiveTimeRanges { get; set; }

        [JsonProperty("annotatedAssetId")]
        public virtual string AnnotatedAssetId { get; set; }

        [JsonProperty("annotatedLocation")]
        public virtual string AnnotatedLocation { get; set; }

        [JsonProperty("annotatedUser")]
        public virtual string AnnotatedUser { get; set; }

        /// <summary>
        /// The end of automatic updates, in milliseconds since the Unix epoch.
        /// </summary>
        [JsonProperty("autoUpdateExpiration")]
        public virtual long? AutoUpdateExpiration { get; set; }

        [JsonProperty("deviceId")]
        public virtual string DeviceId { get; set; }

        [JsonProperty("firmwareVersion")]
        public virtual string FirmwareVersion { get; set; }

        [JsonProperty("lastEnrollmentTime")]
        public virtual DateTime? LastEnrollmentTime { get; set; }

        [JsonProperty("lastKnownNetwork")]
        public virtual IList<LastKnownNetworkData> LastKnownNetwork { get; set; }

        [JsonProperty("lastSync")]
        public virtual DateTimeOffset? LastSyncDateTimeOffset { get; set; }

        [JsonProperty("macAddress")]
        public virtual string MacAddress { get; set; }

        [JsonProperty("manufactureDate")]
        public virtual string ManufactureDate { get; set; }

        [JsonProperty("meid")]
        public virtual string Meid { get; set; }

        [JsonProperty("model")]
        public virtual string Model { get; set; }

        [JsonProperty("notes")]
        public virtual string Notes { get; set; }

        [JsonProperty("orderNumber")]
        public virtual string OrderNumber { get; set; }

        [JsonProperty("orgUnitPath")]
        public virtual string OrgUnitPath { get; set; }

        [JsonProperty("osVersion")]
        public virtual string OsVersion { get; set; }

        [JsonProperty("platformVersion")]
        public virtual string PlatformVersion { get; set; }

        [JsonProperty("recentUsers")]
        public virtual IList<RecentUsersData> RecentUsers { get; set; }

        [JsonProperty("serialNumber")]
        public virtual string SerialNumber { get; set; }

        /// <summary>
        /// ACTIVE, DEPROVISIONED, DISABLED, DELINQUENT, ...
        /// </summary>
        [JsonProperty("status")]
        public virtual string Status { get; set; }

        /// <summary>
        /// Active time on one day ("2024-05-31"), in milliseconds.
        /// </summary>
        public class ActiveTimeRangesData
        {
            [JsonProperty("activeTime")]
            public virtual int? ActiveTime { get; set; }

            [JsonProperty("date")]
            public virtual string Date { get; set; }
        }

        public class LastKnownNetworkData
        {
            [JsonProperty("ipAddress")]
            public virtual string IpAddress { get; set; }

            [JsonProperty("wanIpAddress")]
            public virtual string WanIpAddress { get; set; }
        }

        public class RecentUsersData
        {
            [JsonProperty("email")]
            public virtual string Email { get; set; }
        }
    }

    public class ChromeOsDeviceAction
    {
        /// <summary>
        /// deprovision, disable or reenable.
        /// </summary>
        [JsonProperty("action")]
        public virtual string Action { get; set; }

        [JsonProperty("deprovisionReason")]
        public virtual string DeprovisionReason { get; set; }
    }

    public class ChromeOsMoveDevicesToOu
    {
        [JsonProperty("deviceIds")]
        public virtual IList<string> DeviceIds { get; set; }
    }

    public class DirectoryChromeosdevicesIssueCommandRequest
    {
        /// <summary>
        /// REBOOT, REMOTE_POWERWASH, WIPE_USERS, ...
        /// </summary>
        [JsonProperty("commandType")]
        public virtual string CommandType { get; set; }
    }

    public class DirectoryChromeosdevicesIssueCommandResponse
    {
        [JsonProperty("commandId")]
        public virtual long? CommandId { get; set; }
    }

    /// <summary>
    /// A mobile device of the customer; the program names the type but reads none of its fields.
    /// </summary>
    public class MobileDevice
    {
    }

    public class Users
    {
        [JsonProperty("users")]
        public virtual IList<User> UsersValue { get; set; }

        [JsonProperty("nextPageToken")]
        public virtual string NextPageToken { get; set; }
    }

    public class User
    {
        [JsonProperty("addresses")]
        public virtual IList<UserAddress> Addresses { get; set; }

        [JsonProperty("archived")]
        public virtual bool? Archived { get; set; }

        [JsonProperty("externalIds")]
        public virtual IList<UserExternalId> ExternalIds { get; set; }

        [JsonProperty("id")]
        public virtual string Id { get; set; }

        [JsonProperty("lastLoginTime")]
        public virtual DateTime? LastLoginTime { get; set; }

        /// <summary>
        /// The user's desk locations as the API gives them (a JSON array of UserLocation).
        /// </summary>
        [JsonProperty("locations")]
        public virtual object Locations { get; set; }

        [JsonProperty("name")]
        public virtual UserName Name { get; set; }

        [JsonProperty("organizations")]
        public virtual IList<UserOrganization> Organizations { get; set; }

        [JsonProperty("orgUnitPath")]
        public virtual string OrgUnitPath { get; set; }

        [JsonProperty("phones")]
        public virtual IList<UserPhone> Phones { get; set; }

        [JsonProperty("primaryEmail")]
        public virtual string PrimaryEmail { get; set; }

        [JsonProperty("suspended")]
        public virtual bool? Suspended { get; set; }

        [JsonProperty("thumbnailPhotoUrl")]
        public virtual string ThumbnailPhotoUrl { get; set; }
    }

    public class UserName
    {
        [JsonProperty("familyName")]
        public virtual string FamilyName { get; set; }

        [JsonProperty("givenName")]
        public virtual string GivenName { get; set; }
    }

    public class UserAddress
    {
        [JsonProperty("country")]
        public virtual string Country { get; set; }

        [JsonProperty("locality")]
        public virtual string Locality { get; set; }

        [JsonProperty("postalCode")]
        public virtual string PostalCode { get; set; }

        [JsonProperty("primary")]
        public virtual bool? Primary { get; set; }

        [JsonProperty("region")]
        public virtual string Region { get; set; }

        [JsonProperty("streetAddress")]
        public virtual string StreetAddress { get; set; }
    }

    public class UserOrganization
    {
        [JsonProperty("department")]
        public virtual string Department { get; set; }

        [JsonProperty("primary")]
        public virtual bool? Primary { get; set; }

        [JsonProperty("title")]
        public virtual string Title { get; set; }
    }

    public class UserExternalId
    {
        /// <summary>
        /// organization, account, customer, ...
        /// </summary>
        [JsonProperty("type")]
        public virtual string Type { get; set; }

        [JsonProperty("value")]
        public virtual string Value { get; set; }
    }

    public class UserPhone
    {
        [JsonProperty("value")]
        public virtual string Value { get; set; }
    }

    public class UserLocation
    {
        [JsonProperty("area")]
        public virtual string Area { get; set; }

        [JsonProperty("buildingId")]
        public virtual string BuildingId { get; set; }

        [JsonProperty("deskCode")]
        public virtual string DeskCode { get; set; }

        [JsonProperty("floorName")]
        public virtual string FloorName { get; set; }

        [JsonProperty("floorSection")]
        public virtual string FloorSection { get; set; }
    }

    public class Customer
    {
        [JsonProperty("alternateEmail")]
        public virtual string AlternateEmail { get; set; }

        [JsonProperty("customerDomain")]
        public virtual string CustomerDomain { get; set; }

        [JsonProperty("postalAddress")]
        public virtual CustomerPostalAddress PostalAddress { get; set; }
    }

    public class CustomerPostalAddress
    {
        [JsonProperty("countryCode")]
        public virtual string CountryCode { get; set; }

        [JsonProperty("organizationName")]
        public virtual string OrganizationName { get; set; }
    }

    public class Domains2
    {
        [JsonProperty("domains")]
        public virtual IList<Domains> Domains { get; set; }
    }

    public class Domains
    {
        [JsonProperty("domainName")]
        public virtual string DomainName { get; set; }
    }

    public class OrgUnits
    {
        [JsonProperty("organizationUnits")]
        public virtual IList<OrgUnit> OrganizationUnits { get; set; }
    }

    public class OrgUnit
    {
        [JsonProperty("name")]
        public virtual string Name { get; set; }

        [JsonProperty("orgUnitId")]
        public virtual string OrgUnitId { get; set; }

        [JsonProperty("orgUnitPath")]
        public virtual string OrgUnitPath { get; set; }
    }

    public class Groups
    {
        [JsonProperty("groups")]
        public virtual IList<Group> GroupsValue { get; set; }
    }

    public class Group
    {
        [JsonProperty("name")]
        public virtual string Name { get; set; }
    }
}
