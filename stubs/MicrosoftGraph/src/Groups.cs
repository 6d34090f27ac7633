// Stand-in for the Microsoft Graph v4 client library (see GraphServiceClient.cs): the directory's
// groups, /groups ($filter), and a group's members, /groups/{id}/members.
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Graph
{
    public interface IGraphServiceGroupsCollectionRequestBuilder
    {
        IGroupRequestBuilder this[string id] { get; }

        IGraphServiceGroupsCollectionRequest Request();
    }

    public interface IGraphServiceGroupsCollectionRequest
    {
        /// <summary>
        /// Filter is the only query option here, while the library's groups request also has
        /// Select, Top, Expand and OrderBy.
        /// </summary>
        IGraphServiceGroupsCollectionRequest Filter(string value);

        Task<IGraphServiceGroupsCollectionPage> GetAsync(CancellationToken cancellationToken = default);
    }

    public interface IGraphServiceGroupsCollectionPage : ICollectionPage<Group>
    {
        IGraphServiceGroupsCollectionRequest NextPageRequest { get; }
    }

    public class GraphServiceGroupsCollectionPage : CollectionPage<Group, IGraphServiceGroupsCollectionRequest>, IGraphServiceGroupsCollectionPage
    {
    }

    public interface IGroupRequestBuilder
    {
        /// <summary>
        /// Members is the only member here, while the library's group builder also has Request for
        /// the group itself and navigations such as Owners and MemberOf.
        /// </summary>
        IGroupMembersCollectionWithReferencesRequestBuilder Members { get; }
    }

    public interface IGroupMembersCollectionWithReferencesRequestBuilder
    {
        IGroupMembersCollectionWithReferencesRequest Request();
    }

    public interface IGroupMembersCollectionWithReferencesRequest
    {
        /// <summary>
        /// Only GetAsync is offered here, while the library's members request also takes Select and
        /// Top.
        /// </summary>
        Task<IGroupMembersCollectionWithReferencesPage> GetAsync(CancellationToken cancellationToken = default);
    }

    public interface IGroupMembersCollectionWithReferencesPage : ICollectionPage<DirectoryObject>
    {
        IGroupMembersCollectionWithReferencesRequest NextPageRequest { get; }
    }

    public class GroupMembersCollectionWithReferencesPage : CollectionPage<DirectoryObject, IGroupMembersCollectionWithReferencesRequest>, IGroupMembersCollectionWithReferencesPage
    {
    }

    internal class GraphServiceGroupsCollectionRequestBuilder : RequestBuilder, IGraphServiceGroupsCollectionRequestBuilder
    {
        internal GraphServiceGroupsCollectionRequestBuilder(GraphServiceClient client, string url) : base(client, url)
        {
        }

        public IGroupRequestBuilder this[string id] => new GroupRequestBuilder(Client, ItemUrl(id));

        public IGraphServiceGroupsCollectionRequest Request() => new GraphServiceGroupsCollectionRequest(Client, Url);
    }

    internal class GraphServiceGroupsCollectionRequest : CollectionRequest<Group, IGraphServiceGroupsCollectionPage, GraphServiceGroupsCollectionPage, IGraphServiceGroupsCollectionRequest>, IGraphServiceGroupsCollectionRequest
    {
        internal GraphServiceGroupsCollectionRequest(GraphServiceClient client, string url) : base(client, url)
        {
        }

        public IGraphServiceGroupsCollectionRequest Filter(string value)
        {
            AddQueryOption("$filter", value);
            return this;
        }

        protected override IGraphServiceGroupsCollectionRequest NextRequest(string nextLink) => new GraphServiceGroupsCollectionRequest(Client, nextLink);
    }

    internal class GroupRequestBuilder : RequestBuilder, IGroupRequestBuilder
    {
        internal GroupRequestBuilder(GraphServiceClient client, string url) : base(client, url)
        {
        }

        public IGroupMembersCollectionWithReferencesRequestBuilder Members => new GroupMembersCollectionWithReferencesRequestBuilder(Client, Url + "/members");
    }

    internal class GroupMembersCollectionWithReferencesRequestBuilder : RequestBuilder, IGroupMembersCollectionWithReferencesRequestBuilder
    {
        internal GroupMembersCollectionWithReferencesRequestBuilder(GraphServiceClient client, string url) : base(client, url)
        {
        }

        public IGroupMembersCollectionWithReferencesRequest Request() => new GroupMembersCollectionWithReferencesRequest(Client, Url);
    }

    internal class GroupMembersCollectionWithReferencesRequest : CollectionRequest<DirectoryObject, IGroupMembersCollectionWithReferencesPage, GroupMembersCollectionWithReferencesPage, IGroupMembersCollectionWithReferencesRequest>, IGroupMembersCollectionWithReferencesRequest
    {
        internal GroupMembersCollectionWithReferencesRequest(GraphServiceClient client, string url) : base(client, url)
        {
        }

        protected override IGroupMembersCollectionWithReferencesRequest NextRequest(string nextLink) => new GroupMembersCollectionWithReferencesRequest(Client, nextLink);
    }
}
