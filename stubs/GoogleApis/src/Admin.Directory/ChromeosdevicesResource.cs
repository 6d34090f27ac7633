// Stand-in for Google's Admin SDK Directory API v1 client (see DirectoryService.cs): the chromeosdevices
// resource, with the list, update, action and moveDevicesToOu methods as the Directory API documents them.
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Admin.Directory.directory_v1
{
    public class ChromeosdevicesResource
    {
        private const string DevicesPath = "admin/directory/v1/customer/{customerId}/devices/chromeos";

        private readonly IClientService _service;

        public ChromeosdevicesResource(IClientService service)
        {
            _service = service;
        }

        public virtual ListRequest List(string customerId)
        {
            return new ListRequest(_service, customerId);
        }

        public virtual UpdateRequest Update(ChromeOsDevice body, string customerId, string deviceId)
        {
            return new UpdateRequest(_service, body, customerId, deviceId);
        }

        public virtual ActionRequest Action(ChromeOsDeviceAction body, string customerId, string resourceId)
        {
            return new ActionRequest(_service, body, customerId, resourceId);
        }

        public virtual MoveDevicesToOuRequest MoveDevicesToOu(ChromeOsMoveDevicesToOu body, string customerId, string orgUnitPath)
        {
            return new MoveDevicesToOuRequest(_service, body, customerId, orgUnitPath);
        }

        /// <summary>
        /// One page of the customer's ChromeOS devices; NextPageToken of the answer goes into PageToken
        /// for the next page.
        /// </summary>
        public class ListRequest : DirectoryBaseServiceRequest<ChromeOsDevices>
        {
            public ListRequest(IClientService service, string customerId) : base(service)
            {
                CustomerId = customerId;
            }

            [RequestParameter("customerId", RequestParameterType.Path)]
            public virtual string CustomerId { get; }

            [RequestParameter("includeChildOrgunits", RequestParameterType.Query)]
            public virtual bool? IncludeChildOrgunits { get; set; }

            [RequestParameter("maxResults", RequestParameterType.Query)]
            public virtual int? MaxResults { get; set; }

            [RequestParameter("orderBy", RequestParameterType.Query)]
            public virtual OrderByEnum? OrderBy { get; set; }

            [RequestParameter("orgUnitPath", RequestParameterType.Query)]
            public virtual string OrgUnitPath { get; set; }

            [RequestParameter("pageToken", RequestParameterType.Query)]
            public virtual string PageToken { get; set; }

            [RequestParameter("projection", RequestParameterType.Query)]
            public virtual ProjectionEnum? Projection { get; set; }

            [RequestParameter("query", RequestParameterType.Query)]
            public virtual string Query { get; set; }

            [RequestParameter("sortOrder", RequestParameterType.Query)]
            public virtual SortOrderEnum? SortOrder { get; set; }

            public override string MethodName => "list";

            public override string HttpMethod => "GET";

            public override string RestPath => DevicesPath;

            /// <summary>
            /// Only two orderings are listed; the real client also orders by annotated location,
            /// annotated user, notes and status.
            /// </summary>
            public enum OrderByEnum
            {
                [StringValue("lastSync")]
                LastSync,
                [StringValue("serialNumber")]
                SerialNumber
            }

            public enum ProjectionEnum
            {
                [StringValue("BASIC")]
                BASIC,
                [StringValue("FULL")]
                FULL
            }

            /// <summary>
            /// The real client also offers DESCENDING.
            /// </summary>
            public enum SortOrderEnum
            {
                [StringValue("ASCENDING")]
                ASCENDING
            }
        }

        /// <summary>
        /// Writes the device's updatable fields that the body carries; answers the device.
        /// </summary>
        public class UpdateRequest : DirectoryBodyRequest<ChromeOsDevice, ChromeOsDevice>
        {
            public UpdateRequest(IClientService service, ChromeOsDevice body, string customerId, string deviceId) : base(service, body)
            {
                CustomerId = customerId;
                DeviceId = deviceId;
            }

            [RequestParameter("customerId", RequestParameterType.Path)]
            public virtual string CustomerId { get; }

            [RequestParameter("deviceId", RequestParameterType.Path)]
            public virtual string DeviceId { get; }

            public override string MethodName => "update";

            public override string HttpMethod => "PUT";

            public override string RestPath => DevicesPath + "/{deviceId}";
        }

        /// <summary>
        /// Disables, re-enables or deprovisions a device. The service answers with an empty body.
        /// </summary>
        public class ActionRequest : DirectoryBodyRequest<ChromeOsDeviceAction, string>
        {
            public ActionRequest(IClientService service, ChromeOsDeviceAction body, string customerId, string resourceId) : base(service, body)
            {
                CustomerId = customerId;
                ResourceId = resourceId;
            }

            [RequestParameter("customerId", RequestParameterType.Path)]
            public virtual string CustomerId { get; }

            [RequestParameter("resourceId", RequestParameterType.Path)]
            public virtual string ResourceId { get; }

            public override string MethodName => "action";

            public override string HttpMethod => "POST";

            public override string RestPath => DevicesPath + "/{resourceId}/action";
        }

        /// <summary>
        /// Moves the body's devices into the organizational unit. The service answers with an empty body.
        /// </summary>
        public class MoveDevicesToOuRequest : DirectoryBodyRequest<ChromeOsMoveDevicesToOu, string>
        {
            public MoveDevicesToOuRequest(IClientService service, ChromeOsMoveDevicesToOu body, string customerId, string orgUnitPath) : base(service, body)
            {
                CustomerId = customerId;
                OrgUnitPath = orgUnitPath;
            }

            [RequestParameter("customerId", RequestParameterType.Path)]
            public virtual string CustomerId { get; }

            [RequestParameter("orgUnitPath", RequestParameterType.Query)]
            public virtual string OrgUnitPath { get; }

            public override string MethodName => "moveDevicesToOu";

            public override string HttpMethod => "POST";

            public override string RestPath => DevicesPath + "/moveDevicesToOu";
        }
    }
}
