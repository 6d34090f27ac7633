// Stand-in for the Microsoft Graph v4 client library (see GraphServiceClient.cs): one user,
// /users/{id or user principal name} ($select) or /me, the groups and other directory objects it
// is a member of, its manager, and the delegated permission grants of /me.
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Graph
{
    /// <summary>
    /// Request builders here turn client.Users[id] and its MemberOf, Manager and
    /// Oauth2PermissionGrants children into URLs by appending a path segment. Those URLs then
    /// become item or collection requests. The GET work, paging and query options sit in the
    /// RequestBuilder, ItemRequest and CollectionRequest base classes, and each collection request
    /// builds its next-page request from the nextLink URL. Only the user request offers a query
    /// option, Select, whereas the Graph SDK's requests also offer Expand and, on collections, Top,
    /// Filter and OrderBy.
    /// </summary>
    public interface IGraphServiceUsersCollectionRequestBuilder
    {
        IUserRequestBuilder this[string id] { get; }
    }

    public interface IUserRequestBuilder
    {
        IUserMemberOfCollectionWithReferencesRequestBuilder MemberOf { get; }

        IDirectoryObjectWithReferenceRequestBuilder Manager { get; }

        IUserOauth2PermissionGrantsCollectionRequestBuilder Oauth2PermissionGrants { get; }

        IUserRequest Request();
    }

    public interface IUserRequest
    {
        IUserRequest Select(string value);

        Task<User> GetAsync(CancellationToken cancellationToken = default);
    }

    public interface IUserMemberOfCollectionWithReferencesRequestBuilder
    {
        IUserMemberOfCollectionWithReferencesRequest Request();
    }

    public interface IUserMemberOfCollectionWithReferencesRequest
    {
        Task<IUserMemberOfCollectionWithReferencesPage> GetAsync(CancellationToken cancellationToken = default);
    }

    public interface IUserMemberOfCollectionWithReferencesPage : ICollectionPage<DirectoryObject>
    {
        IUserMemberOfCollectionWithReferencesRequest NextPageRequest { get; }
    }

    public class UserMemberOfCollectionWithReferencesPage : CollectionPage<DirectoryObject, IUserMemberOfCollectionWithReferencesRequest>, IUserMemberOfCollectionWithReferencesPage
    {
    }

    public interface IDirectoryObjectWithReferenceRequestBuilder
    {
        IDirectoryObjectWithReferenceRequest Request();
    }

    public interface IDirectoryObjectWithReferenceRequest
    {
        Task<DirectoryObject> GetAsync(CancellationToken cancellationToken = default);
    }

    public interface IUserOauth2PermissionGrantsCollectionRequestBuilder
    {
        IUserOauth2PermissionGrantsCollectionRequest Request();
    }

    public interface IUserOauth2PermissionGrantsCollectionRequest
    {
        Task<IUserOauth2PermissionGrantsCollectionPage> GetAsync(CancellationToken cancellationToken = default);
    }

    public interface IUserOauth2PermissionGrantsCollectionPage : ICollectionPage<OAuth2PermissionGrant>
    {
        IUserOauth2PermissionGrantsCollectionRequest NextPageRequest { get; }
    }

    public class UserOauth2PermissionGrantsCollectionPage : CollectionPage<OAuth2PermissionGrant, IUserOauth2PermissionGrantsCollectionRequest>, IUserOauth2PermissionGrantsCollectionPage
    {
    }

    internal class GraphServiceUsersCollectionRequestBuilder : RequestBuilder, IGraphServiceUsersCollectionRequestBuilder
    {
        internal GraphServiceUsersCollectionRequestBuilder(GraphServiceClient client, string url) : base(client, url)
        {
        }

        public IUserRequestBuilder this[string id] => new UserRequestBuilder(Client, ItemUrl(id));
    }

    internal class UserRequestBuilder : RequestBuilder, IUserRequestBuilder
    {
        internal UserRequestBuilder(GraphServiceClient client, string url) : base(client, url)
        {
        }

        public IUserMemberOfCollectionWithReferencesRequestBuilder MemberOf => new UserMemberOfCollectionWithReferencesRequestBuilder(Client, Url + "/memberOf");

        public IDirectoryObjectWithReferenceRequestBuilder Manager => new DirectoryObjectWithReferenceRequestBuilder(Client, Url + "/manager");

        public IUserOauth2PermissionGrantsCollectionRequestBuilder Oauth2PermissionGrants => new UserOauth2PermissionGrantsCollectionRequestBuilder(Client, Url + "/oauth2PermissionGrants");

        public IUserRequest Request() => new UserRequest(Client, Url);
    }

    internal class UserRequest : ItemRequest<User>, IUserRequest
    {
        internal UserRequest(GraphServiceClient client, string url) : base(client, url)
        {
        }

        public IUserRequest Select(string value)
        {
            AddQueryOption("$select", value);
            return this;
        }
    }

    internal class UserMemberOfCollectionWithReferencesRequestBuilder : RequestBuilder, IUserMemberOfCollectionWithReferencesRequestBuilder
    {
        internal UserMemberOfCollectionWithReferencesRequestBuilder(GraphServiceClient client, string url) : base(client, url)
        {
        }

        public IUserMemberOfCollectionWithReferencesRequest Request() => new UserMemberOfCollectionWithReferencesRequest(Client, Url);
    }

    internal class UserMemberOfCollectionWithReferencesRequest : CollectionRequest<DirectoryObject, IUserMemberOfCollectionWithReferencesPage, UserMemberOfCollectionWithReferencesPage, IUserMemberOfCollectionWithReferencesRequest>, IUserMemberOfCollectionWithReferencesRequest
    {
        internal UserMemberOfCollectionWithReferencesRequest(GraphServiceClient client, string url) : base(client, url)
        {
        }

        protected override IUserMemberOfCollectionWithReferencesRequest NextRequest(string nextLink) => new UserMemberOfCollectionWithReferencesRequest(Client, nextLink);
    }

    internal class DirectoryObjectWithReferenceRequestBuilder : RequestBuilder, IDirectoryObjectWithReferenceRequestBuilder
    {
        internal DirectoryObjectWithReferenceRequestBuilder(GraphServiceClient client, string url) : base(client, url)
        {
        }

        public IDirectoryObjectWithReferenceRequest Request() => new DirectoryObjectWithReferenceRequest(Client, Url);
    }

    internal class DirectoryObjectWithReferenceRequest : ItemRequest<DirectoryObject>, IDirectoryObjectWithReferenceRequest
    {
        internal DirectoryObjectWithReferenceRequest(GraphServiceClient client, string url) : base(client, url)
        {
        }
    }

    internal class UserOauth2PermissionGrantsCollectionRequestBuilder : RequestBuilder, IUserOauth2PermissionGrantsCollectionRequestBuilder
    {
        internal UserOauth2PermissionGrantsCollectionRequestBuilder(GraphServiceClient client, string url) : base(client, url)
        {
        }

        public IUserOauth2PermissionGrantsCollectionRequest Request() => new UserOauth2PermissionGrantsCollectionRequest(Client, Url);
    }

    internal class UserOauth2PermissionGrantsCollectionRequest : CollectionRequest<OAuth2PermissionGrant, IUserOauth2PermissionGrantsCollectionPage, UserOauth2PermissionGrantsCollectionPage, IUserOauth2PermissionGrantsCollectionRequest>, IUserOauth2PermissionGrantsCollectionRequest
    {
        internal UserOauth2PermissionGrantsCollectionRequest(GraphServiceClient client, string url) : base(client, url)
        {
        }

        protected override IUserOauth2PermissionGrantsCollectionRequest NextRequest(string nextLink) => new UserOauth2PermissionGrantsCollectionRequest(Client, nextLink);
    }
}
