// Stand-in for Google's Admin SDK Directory API v1 client (see DirectoryService.cs): the users, customers,
// domains, orgunits and groups resources, with the methods the program calls as the Directory API
// documents them.
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Admin.Directory.directory_v1
{
    /// <summary>
    /// Only List and Update are offered here, while the library's users resource also has Get,
    /// Insert, Delete and Patch.
    /// </summary>
    public class UsersResource
    {
        private readonly IClientService _service;

        public UsersResource(IClientService service)
        {
            _service = service;
        }

        public virtual ListRequest List()
        {
            return new ListRequest(_service);
        }

        public virtual UpdateRequest Update(User body, string userKey)
        {
            return new UpdateRequest(_service, body, userKey);
        }

        /// <summary>
        /// One page of the customer's users; NextPageToken of the answer goes into PageToken for the
        /// next page.
        /// </summary>
        public class ListRequest : DirectoryBaseServiceRequest<Users>
        {
            /// <summary>
            /// The library's users ListRequest also takes further query parameters such as Domain,
            /// ShowDeleted and SortOrder; this stub accepts only the seven below.
            /// </summary>
            public ListRequest(IClientService service) : base(service)
            {
            }

            [RequestParameter("customer", RequestParameterType.Query)]
            public virtual string Customer { get; set; }

            [RequestParameter("maxResults", RequestParameterType.Query)]
            public virtual int? MaxResults { get; set; }

            [RequestParameter("orderBy", RequestParameterType.Query)]
            public virtual OrderByEnum? OrderBy { get; set; }

            [RequestParameter("pageToken", RequestParameterType.Query)]
            public virtual string PageToken { get; set; }

            [RequestParameter("projection", RequestParameterType.Query)]
            public virtual ProjectionEnum? Projection { get; set; }

            [RequestParameter("query", RequestParameterType.Query)]
            public virtual string Query { get; set; }

            [RequestParameter("viewType", RequestParameterType.Query)]
            public virtual ViewTypeEnum? ViewType { get; set; }

            public override string MethodName => "list";

            public override string HttpMethod => "GET";

            public override string RestPath => "admin/directory/v1/users";

            public enum OrderByEnum
            {
                /// <summary>
                /// Only email is offered here, while the library's enum also has familyName and
                /// givenName.
                /// </summary>
                [StringValue("email")]
                Email
            }

            public enum ProjectionEnum
            {
                /// <summary>
                /// The library's enum also has Custom, which this stub cannot ask for.
                /// </summary>
                [StringValue("basic")]
                Basic,
                [StringValue("full")]
                Full
            }

            public enum ViewTypeEnum
            {
                /// <summary>
                /// The library's enum also has DomainPublic (domain_public), while here only
                /// admin_view can be asked for.
                /// </summary>
                [StringValue("admin_view")]
                AdminView
            }
        }

        /// <summary>
        /// Writes the fields that the body carries to the user (by primary e-mail, alias or ID).
        /// </summary>
        public class UpdateRequest : DirectoryBodyRequest<User, User>
        {
            public UpdateRequest(IClientService service, User body, string userKey) : base(service, body)
            {
                UserKey = userKey;
            }

            [RequestParameter("userKey", RequestParameterType.Path)]
            public virtual string UserKey { get; }

            public override string MethodName => "update";

            public override string HttpMethod => "PUT";

            public override string RestPath => "admin/directory/v1/users/{userKey}";
        }
    }

    public class CustomersResource
    {
        private readonly IClientService _service;

        public CustomersResource(IClientService service)
        {
            _service = service;
        }

        public virtual GetRequest Get(string customerKey)
        {
            return new GetRequest(_service, customerKey);
        }

        public class GetRequest : DirectoryBaseServiceRequest<Customer>
        {
            public GetRequest(IClientService service, string customerKey) : base(service)
            {
                CustomerKey = customerKey;
            }

            [RequestParameter("customerKey", RequestParameterType.Path)]
            public virtual string CustomerKey { get; }

            public override string MethodName => "get";

            public override string HttpMethod => "GET";

            public override string RestPath => "admin/directory/v1/customers/{customerKey}";
        }
    }

    public class DomainsResource
    {
        private readonly IClientService _service;

        public DomainsResource(IClientService service)
        {
            _service = service;
        }

        public virtual ListRequest List(string customer)
        {
            return new ListRequest(_service, customer);
        }

        public class ListRequest : DirectoryBaseServiceRequest<Domains2>
        {
            public ListRequest(IClientService service, string customer) : base(service)
            {
                Customer = customer;
            }

            [RequestParameter("customer", RequestParameterType.Path)]
            public virtual string Customer { get; }

            public override string MethodName => "list";

            public override string HttpMethod => "GET";

            public override string RestPath => "admin/directory/v1/customer/{customer}/domains";
        }
    }

    public class OrgunitsResource
    {
        private readonly IClientService _service;

        public OrgunitsResource(IClientService service)
        {
            _service = service;
        }

        public virtual GetRequest Get(string customerId, string orgUnitPath)
        {
            return new GetRequest(_service, customerId, orgUnitPath);
        }

        public virtual ListRequest List(string customerId)
        {
            return new ListRequest(_service, customerId);
        }

        /// <summary>
        /// The unit's full path without its leading slash ("Sales/East") goes into the URL as it is.
        /// </summary>
        public class GetRequest : DirectoryBaseServiceRequest<OrgUnit>
        {
            public GetRequest(IClientService service, string customerId, string orgUnitPath) : base(service)
            {
                CustomerId = customerId;
                OrgUnitPath = orgUnitPath;
            }

            [RequestParameter("customerId", RequestParameterType.Path)]
            public virtual string CustomerId { get; }

            [RequestParameter("orgUnitPath", RequestParameterType.Path)]
            public virtual string OrgUnitPath { get; }

            public override string MethodName => "get";

            public override string HttpMethod => "GET";

            public override string RestPath => "admin/directory/v1/customer/{customerId}/orgunits/{+orgUnitPath}";
        }

        public class ListRequest : DirectoryBaseServiceRequest<OrgUnits>
        {
            public ListRequest(IClientService service, string customerId) : base(service)
            {
                CustomerId = customerId;
            }

            [RequestParameter("customerId", RequestParameterType.Path)]
            public virtual string CustomerId { get; }

            [RequestParameter("orgUnitPath", RequestParameterType.Query)]
            public virtual string OrgUnitPath { get; set; }

            [RequestParameter("type", RequestParameterType.Query)]
            public virtual TypeEnum? Type { get; set; }

            public override string MethodName => "list";

            public override string HttpMethod => "GET";

            public override string RestPath => "admin/directory/v1/customer/{customerId}/orgunits";

            public enum TypeEnum
            {
                /// <summary>
                /// Only all is offered here, while the library also has children.
                /// </summary>
                [StringValue("all")]
                All
            }
        }
    }

    public class GroupsResource
    {
        private readonly IClientService _service;

        public GroupsResource(IClientService service)
        {
            _service = service;
        }

        public virtual ListRequest List()
        {
            return new ListRequest(_service);
        }

        /// <summary>
        /// With UserKey: the groups that the user is a member of.
        /// </summary>
        public class ListRequest : DirectoryBaseServiceRequest<Groups>
        {
            /// <summary>
            /// Only UserKey can be set on this stub, while the library's groups list also takes
            /// Customer, Domain, MaxResults, PageToken and Query, so this stub cannot ask for later
            /// pages.
            /// </summary>
            public ListRequest(IClientService service) : base(service)
            {
            }

            [RequestParameter("userKey", RequestParameterType.Query)]
            public virtual string UserKey { get; set; }

            public override string MethodName => "list";

            public override string HttpMethod => "GET";

            public override string RestPath => "admin/directory/v1/groups";
        }
    }
}
