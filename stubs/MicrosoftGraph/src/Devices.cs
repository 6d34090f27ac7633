// Stand-in for the Microsoft Graph v4 client library (see GraphServiceClient.cs): the directory's
// devices, /devices, one device, /devices/{id}, and its registered owners and users.
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Graph
{
    public interface IGraphServiceDevicesCollectionRequestBuilder
    {
        IDeviceRequestBuilder this[string id] { get; }

        IGraphServiceDevicesCollectionRequest Request();
    }

    public interface IGraphServiceDevicesCollectionRequest
    {
        /// <summary>
        /// Only GetAsync is offered here, while the library's devices request also has Filter,
        /// Select, Top, Expand and OrderBy, so this stub cannot narrow the listing.
        /// </summary>
        Task<IGraphServiceDevicesCollectionPage> GetAsync(CancellationToken cancellationToken = default);
    }

    public interface IGraphServiceDevicesCollectionPage : ICollectionPage<Device>
    {
        IGraphServiceDevicesCollectionRequest NextPageRequest { get; }
    }

    public class GraphServiceDevicesCollectionPage : CollectionPage<Device, IGraphServiceDevicesCollectionRequest>, IGraphServiceDevicesCollectionPage
    {
    }

    /// <summary>
    /// The library's device builder also offers navigations such as MemberOf and
    /// TransitiveMemberOf, which this stub leaves out.
    /// </summary>
    public interface IDeviceRequestBuilder
    {
        IDeviceRegisteredOwnersCollectionWithReferencesRequestBuilder RegisteredOwners { get; }

        IDeviceRegisteredUsersCollectionWithReferencesRequestBuilder RegisteredUsers { get; }

        IDeviceRequest Request();
    }

    public interface IDeviceRequest
    {
        Task<Device> GetAsync(CancellationToken cancellationToken = default);
    }

    public interface IDeviceRegisteredOwnersCollectionWithReferencesRequestBuilder
    {
        IDeviceRegisteredOwnersCollectionWithReferencesRequest Request();
    }

    public interface IDeviceRegisteredOwnersCollectionWithReferencesRequest
    {
        /// <summary>
        /// Only GetAsync is offered here, while the library's registered owners request also takes
        /// Select and Top.
        /// </summary>
        Task<IDeviceRegisteredOwnersCollectionWithReferencesPage> GetAsync(CancellationToken cancellationToken = default);
    }

    public interface IDeviceRegisteredOwnersCollectionWithReferencesPage : ICollectionPage<DirectoryObject>
    {
        IDeviceRegisteredOwnersCollectionWithReferencesRequest NextPageRequest { get; }
    }

    public class DeviceRegisteredOwnersCollectionWithReferencesPage : CollectionPage<DirectoryObject, IDeviceRegisteredOwnersCollectionWithReferencesRequest>, IDeviceRegisteredOwnersCollectionWithReferencesPage
    {
    }

    public interface IDeviceRegisteredUsersCollectionWithReferencesRequestBuilder
    {
        IDeviceRegisteredUsersCollectionWithReferencesRequest Request();
    }

    public interface IDeviceRegisteredUsersCollectionWithReferencesRequest
    {
        /// <summary>
        /// Only GetAsync is offered here, while the library's registered users request also takes
        /// Select and Top.
        /// </summary>
        Task<IDeviceRegisteredUsersCollectionWithReferencesPage> GetAsync(CancellationToken cancellationToken = default);
    }

    public interface IDeviceRegisteredUsersCollectionWithReferencesPage : ICollectionPage<DirectoryObject>
    {
        IDeviceRegisteredUsersCollectionWithReferencesRequest NextPageRequest { get; }
    }

    public class DeviceRegisteredUsersCollectionWithReferencesPage : CollectionPage<DirectoryObject, IDeviceRegisteredUsersCollectionWithReferencesRequest>, IDeviceRegisteredUsersCollectionWithReferencesPage
    {
    }

    /// <summary>
    /// This builder is internal with a (client, url) constructor, whereas the library's builders
    /// are public and take the URL first.
    /// </summary>
    internal class GraphServiceDevicesCollectionRequestBuilder : RequestBuilder, IGraphServiceDevicesCollectionRequestBuilder
    {
        internal GraphServiceDevicesCollectionRequestBuilder(GraphServiceClient client, string url) : base(client, url)
        {
        }

        public IDeviceRequestBuilder this[string id] => new DeviceRequestBuilder(Client, ItemUrl(id));

        public IGraphServiceDevicesCollectionRequest Request() => new GraphServiceDevicesCollectionRequest(Client, Url);
    }

    internal class GraphServiceDevicesCollectionRequest : CollectionRequest<Device, IGraphServiceDevicesCollectionPage, GraphServiceDevicesCollectionPage, IGraphServiceDevicesCollectionRequest>, IGraphServiceDevicesCollectionRequest
    {
        internal GraphServiceDevicesCollectionRequest(GraphServiceClient client, string url) : base(client, url)
        {
        }

        protected override IGraphServiceDevicesCollectionRequest NextRequest(string nextLink) => new GraphServiceDevicesCollectionRequest(Client, nextLink);
    }

    internal class DeviceRequestBuilder : RequestBuilder, IDeviceRequestBuilder
    {
        internal DeviceRequestBuilder(GraphServiceClient client, string url) : base(client, url)
        {
        }

        public IDeviceRegisteredOwnersCollectionWithReferencesRequestBuilder RegisteredOwners => new DeviceRegisteredOwnersCollectionWithReferencesRequestBuilder(Client, Url + "/registeredOwners");

        public IDeviceRegisteredUsersCollectionWithReferencesRequestBuilder RegisteredUsers => new DeviceRegisteredUsersCollectionWithReferencesRequestBuilder(Client, Url + "/registeredUsers");

        public IDeviceRequest Request() => new DeviceRequest(Client, Url);
    }

    internal class DeviceRequest : ItemRequest<Device>, IDeviceRequest
    {
        internal DeviceRequest(GraphServiceClient client, string url) : base(client, url)
        {
        }
    }

    internal class DeviceRegisteredOwnersCollectionWithReferencesRequestBuilder : RequestBuilder, IDeviceRegisteredOwnersCollectionWithReferencesRequestBuilder
    {
        internal DeviceRegisteredOwnersCollectionWithReferencesRequestBuilder(GraphServiceClient client, string url) : base(client, url)
        {
        }

        public IDeviceRegisteredOwnersCollectionWithReferencesRequest Request() => new DeviceRegisteredOwnersCollectionWithReferencesRequest(Client, Url);
    }

    internal class DeviceRegisteredOwnersCollectionWithReferencesRequest : CollectionRequest<DirectoryObject, IDeviceRegisteredOwnersCollectionWithReferencesPage, DeviceRegisteredOwnersCollectionWithReferencesPage, IDeviceRegisteredOwnersCollectionWithReferencesRequest>, IDeviceRegisteredOwnersCollectionWithReferencesRequest
    {
        internal DeviceRegisteredOwnersCollectionWithReferencesRequest(GraphServiceClient client, string url) : base(client, url)
        {
        }

        protected override IDeviceRegisteredOwnersCollectionWithReferencesRequest NextRequest(string nextLink) => new DeviceRegisteredOwnersCollectionWithReferencesRequest(Client, nextLink);
    }

    internal class DeviceRegisteredUsersCollectionWithReferencesRequestBuilder : RequestBuilder, IDeviceRegisteredUsersCollectionWithReferencesRequestBuilder
    {
        internal DeviceRegisteredUsersCollectionWithReferencesRequestBuilder(GraphServiceClient client, string url) : base(client, url)
        {
        }

        public IDeviceRegisteredUsersCollectionWithReferencesRequest Request() => new DeviceRegisteredUsersCollectionWithReferencesRequest(Client, Url);
    }

    internal class DeviceRegisteredUsersCollectionWithReferencesRequest : CollectionRequest<DirectoryObject, IDeviceRegisteredUsersCollectionWithReferencesPage, DeviceRegisteredUsersCollectionWithReferencesPage, IDeviceRegisteredUsersCollectionWithReferencesRequest>, IDeviceRegisteredUsersCollectionWithReferencesRequest
    {
        internal DeviceRegisteredUsersCollectionWithReferencesRequest(GraphServiceClient client, string url) : base(client, url)
        {
        }

        protected override IDeviceRegisteredUsersCollectionWithReferencesRequest NextRequest(string nextLink) => new DeviceRegisteredUsersCollectionWithReferencesRequest(Client, nextLink);
    }
}
