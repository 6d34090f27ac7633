// Stand-in for Google's Admin SDK Directory API v1 client (Google.Apis.Admin.Directory.directory_v1), which
// is not served here: the service, resources and requests that the program calls, each with the REST path,
// HTTP method and parameters that the Directory API documents. The served Google.Apis library sends them
// (URL, JSON, OAuth credential, errors as GoogleApiException) to https://admin.googleapis.com/, or to the
// initializer's BaseUri when one is given.
using System.Collections.Generic;
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Admin.Directory.directory_v1
{
    public class DirectoryService : BaseClientService
    {
        public DirectoryService(Initializer initializer) : base(initializer)
        {
            Chromeosdevices = new ChromeosdevicesResource(this);
            Customer = new CustomerResource(this);
            Customers = new CustomersResource(this);
            Domains = new DomainsResource(this);
            Groups = new GroupsResource(this);
            Orgunits = new OrgunitsResource(this);
            Users = new UsersResource(this);
        }

        public override string Name => "admin";

        public override string BaseUri => BaseUriOverride ?? "https://admin.googleapis.com/";

        public override string BasePath => "";

        public override IList<string> Features => new string[0];

        public virtual ChromeosdevicesResource Chromeosdevices { get; }

        public virtual CustomerResource Customer { get; }

        public virtual CustomersResource Customers { get; }

        public virtual DomainsResource Domains { get; }

        public virtual GroupsResource Groups { get; }

        public virtual OrgunitsResource Orgunits { get; }

        public virtual UsersResource Users { get; }
    }

    /// <summary>
    /// A Directory API request: the parameters are the properties marked [RequestParameter].
    /// </summary>
    public abstract class DirectoryBaseServiceRequest<TResponse> : ClientServiceRequest<TResponse>
    {
        protected DirectoryBaseServiceRequest(IClientService service) : base(service)
        {
            InitParameters();
        }

        protected override void InitParameters()
        {
            base.InitParameters();
            StandIn.RequestParameters.DeclareMarkedProperties(this);
        }
    }

    /// <summary>
    /// A Directory API request that sends a JSON body.
    /// </summary>
    public abstract class DirectoryBodyRequest<TBody, TResponse> : DirectoryBaseServiceRequest<TResponse>
    {
        private readonly TBody _body;

        protected DirectoryBodyRequest(IClientService service, TBody body) : base(service)
        {
            _body = body;
        }

        protected override object GetBody() => _body;
    }

    /// <summary>
    /// customer.devices.chromeos: commands sent to a ChromeOS device.
    /// </summary>
    public class CustomerResource
    {
        public CustomerResource(IClientService service)
        {
            Devices = new DevicesResource(service);
        }

        public virtual DevicesResource Devices { get; }

        public class DevicesResource
        {
            public DevicesResource(IClientService service)
            {
                Chromeos = new ChromeosResource(service);
            }

            public virtual ChromeosResource Chromeos { get; }

            public class ChromeosResource
            {
                private readonly IClientService _service;

                public ChromeosResource(IClientService service)
                {
                    _service = service;
                }

                public virtual IssueCommandRequest IssueCommand(DirectoryChromeosdevicesIssueCommandRequest body, string customerId, string deviceId)
                {
                    return new IssueCommandRequest(_service, body, customerId, deviceId);
                }

                public class IssueCommandRequest : DirectoryBodyRequest<DirectoryChromeosdevicesIssueCommandRequest, DirectoryChromeosdevicesIssueCommandResponse>
                {
                    public IssueCommandRequest(IClientService service, DirectoryChromeosdevicesIssueCommandRequest body, string customerId, string deviceId)
                        : base(service, body)
                    {
                        CustomerId = customerId;
                        DeviceId = deviceId;
                    }

                    [RequestParameter("customerId", RequestParameterType.Path)]
                    public virtual string CustomerId { get; }

                    [RequestParameter("deviceId", RequestParameterType.Path)]
                    public virtual string DeviceId { get; }

                    public override string MethodName => "issueCommand";

                    public override string HttpMethod => "POST";

                    public override string RestPath => "admin/directory/v1/customer/{customerId}/devices/chromeos/{deviceId}:issueCommand";
                }
            }
        }
    }
}
