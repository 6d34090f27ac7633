// Stand-in for the Microsoft Graph v4 client library (see GraphServiceClient.cs): the entities the
// program reads, with the properties it reads (by name, or by reflection in the user import). Each
// JSON property of Graph's answer that an entity has no property for is kept in AdditionalData, as
// Graph sends it (text, number, true/false, or a JSON object or array). A directory object is read
// as the User, Group or Device that its "@odata.type" names.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Graph
{
    public class Entity
    {
        public string Id { get; set; }

        [JsonExtensionData]
        public IDictionary<string, object> AdditionalData { get; set; }
    }

    public class DirectoryObject : Entity
    {
    }

    public class Device : DirectoryObject
    {
        public string DeviceId { get; set; }

        public string DisplayName { get; set; }

        public DateTimeOffset? ApproximateLastSignInDateTime { get; set; }

        public int? DeviceVersion { get; set; }

        public DateTimeOffset? OnPremisesLastSyncDateTime { get; set; }

        public string OperatingSystem { get; set; }

        public string OperatingSystemVersion { get; set; }

        public IEnumerable<string> PhysicalIds { get; set; }

        // Graph sends the owners and users in a device only when a request expands them, which no
        // request here does: they are read through RegisteredOwners and RegisteredUsers of the
        // device's request builder.
        [JsonIgnore]
        public IDeviceRegisteredOwnersCollectionWithReferencesPage RegisteredOwners { get; set; }

        [JsonIgnore]
        public IDeviceRegisteredUsersCollectionWithReferencesPage RegisteredUsers { get; set; }
    }

    public class User : DirectoryObject
    {
        public string DisplayName { get; set; }

        public string GivenName { get; set; }

        public string Surname { get; set; }

        public string Mail { get; set; }

        public string UserPrincipalName { get; set; }

        public string JobTitle { get; set; }

        public string Department { get; set; }

        public string OfficeLocation { get; set; }

        public string State { get; set; }

        public string MobilePhone { get; set; }

        public IEnumerable<string> BusinessPhones { get; set; }

        public bool? AccountEnabled { get; set; }
    }

    public class Group : DirectoryObject
    {
        public string DisplayName { get; set; }
    }

    public class ManagedDevice : Entity
    {
        public string DeviceName { get; set; }

        public string SerialNumber { get; set; }

        public string Manufacturer { get; set; }

        public string Model { get; set; }

        public string OperatingSystem { get; set; }

        public string OsVersion { get; set; }

        public string WiFiMacAddress { get; set; }

        public DateTimeOffset? EnrolledDateTime { get; set; }

        public DateTimeOffset? LastSyncDateTime { get; set; }

        public string UserId { get; set; }

        public string EmailAddress { get; set; }

        public DeviceCategory DeviceCategory { get; set; }
    }

    public class DeviceCategory : Entity
    {
        public string Description { get; set; }
    }

    public class OAuth2PermissionGrant : Entity
    {
    }

    /// <summary>
    /// Reads a directory object as the type its "@odata.type" names.
    /// </summary>
    internal class DirectoryObjectConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(DirectoryObject);

        public override bool CanWrite => false;

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }
            JObject json = JObject.Load(reader);
            DirectoryObject item;
            switch ((string)json["@odata.type"])
            {
                case "#microsoft.graph.user":
                    item = new User();
                    break;
                case "#microsoft.graph.group":
                    item = new Group();
                    break;
                case "#microsoft.graph.device":
                    item = new Device();
                    break;
                default:
                    item = new DirectoryObject();
                    break;
            }
            serializer.Populate(json.CreateReader(), item);
            return item;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException("Directory objects are only read.");
        }
    }
}
