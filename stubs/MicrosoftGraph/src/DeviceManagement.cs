// Stand-in for the Microsoft Graph v4 client library (see GraphServiceClient.cs): Intune's managed
// devices, /deviceManagement/managedDevices ($top), and one of them, /managedDevices/{id}.
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Graph
{
    public interface IDeviceManagementRequestBuilder
    {
        IDeviceManagementManagedDevicesCollectionRequestBuilder ManagedDevices { get; }
    }

    public interface IDeviceManagementManagedDevicesCollectionRequestBuilder
    {
        IManagedDeviceRequestBuilder this[string id] { get; }

        IDeviceManagementManagedDevicesCollectionRequest Request();
    }

    public interface IDeviceManagementManagedDevicesCollectionRequest
    {
        /// <summary>
        /// Top is the only query option here, while the library's request also offers Filter,
        /// Select, Expand, OrderBy and Skip.
        /// </summary>
        IDeviceManagementManagedDevicesCollectionRequest Top(int value);

        Task<IDeviceManagementManagedDevicesCollectionPage> GetAsync(CancellationToken cancellationToken = default);
    }

    public interface IDeviceManagementManagedDevicesCollectionPage : ICollectionPage<ManagedDevice>
    {
        IDeviceManagementManagedDevicesCollectionRequest NextPageRequest { get; }
    }

    public class DeviceManagementManagedDevicesCollectionPage : CollectionPage<ManagedDevice, IDeviceManagementManagedDevicesCollectionRequest>, IDeviceManagementManagedDevicesCollectionPage
    {
    }

    public interface IManagedDeviceRequestBuilder
    {
        /// <summary>
        /// The library's managed device builder also has navigation properties and device actions,
        /// while here only Request is offered.
        /// </summary>
        IManagedDeviceRequest Request();
    }

    public interface IManagedDeviceRequest
    {
        Task<ManagedDevice> GetAsync(CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// This builder is internal with a (client, url) constructor, whereas the library's request
    /// builders are public and take the URL first.
    /// </summary>
    internal class DeviceManagementRequestBuilder : RequestBuilder, IDeviceManagementRequestBuilder
    {
        internal DeviceManagementRequestBuilder(GraphServiceClient client, string url) : base(client, url)
        {
        }

        public IDeviceManagementManagedDevicesCollectionRequestBuilder ManagedDevices => new DeviceManagementManagedDevicesCollectionRequestBuilder(Client, Url + "/managedDevices");
    }

    internal class DeviceManagementManagedDevicesCollectionRequestBuilder : RequestBuilder, IDeviceManagementManagedDevicesCollectionRequestBuilder
    {
        internal DeviceManagementManagedDevicesCollectionRequestBuilder(GraphServiceClient client, string url) : base(client, url)
        {
        }

        public IManagedDeviceRequestBuilder this[string id] => new ManagedDeviceRequestBuilder(Client, ItemUrl(id));

        public IDeviceManagementManagedDevicesCollectionRequest Request() => new DeviceManagementManagedDevicesCollectionRequest(Client, Url);
    }

    internal class DeviceManagementManagedDevicesCollectionRequest : CollectionRequest<ManagedDevice, IDeviceManagementManagedDevicesCollectionPage, DeviceManagementManagedDevicesCollectionPage, IDeviceManagementManagedDevicesCollectionRequest>, IDeviceManagementManagedDevicesCollectionRequest
    {
        internal DeviceManagementManagedDevicesCollectionRequest(GraphServiceClient client, string url) : base(client, url)
        {
        }

        public IDeviceManagementManagedDevicesCollectionRequest Top(int value)
        {
            AddQueryOption("$top", value.ToString());
            return this;
        }

        protected override IDeviceManagementManagedDevicesCollectionRequest NextRequest(string nextLink) => new DeviceManagementManagedDevicesCollectionRequest(Client, nextLink);
    }

    internal class ManagedDeviceRequestBuilder : RequestBuilder, IManagedDeviceRequestBuilder
    {
        internal ManagedDeviceRequestBuilder(GraphServiceClient client, string url) : base(client, url)
        {
        }

        public IManagedDeviceRequest Request() => new ManagedDeviceRequest(Client, Url);
    }

    internal class ManagedDeviceRequest : ItemRequest<ManagedDevice>, IManagedDeviceRequest
    {
        internal ManagedDeviceRequest(GraphServiceClient client, string url) : base(client, url)
        {
        }
    }
}
