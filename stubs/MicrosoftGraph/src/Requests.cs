// Stand-in for the Microsoft Graph v4 client library (see GraphServiceClient.cs): what the request
// builders, requests and collection pages share. A builder holds the resource's v1.0 URL, a request
// adds the query options ($filter, $top, $select) and GETs it, and a collection page holds one page
// of Graph's "value" with the request for the next page, made from "@odata.nextLink" (none on the
// last page).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Microsoft.Graph
{
    public interface ICollectionPage<T> : IList<T>
    {
        IList<T> CurrentPage { get; }
    }

    /// <summary>
    /// One page of a collection; NextPageRequest is null on the last page.
    /// </summary>
    public class CollectionPage<T, TRequest> : ICollectionPage<T>
    {
        public IList<T> CurrentPage { get; } = new List<T>();

        public TRequest NextPageRequest { get; internal set; }

        public T this[int index] { get => CurrentPage[index]; set => CurrentPage[index] = value; }
        public int Count => CurrentPage.Count;
        public bool IsReadOnly => false;
        public void Add(T item) => CurrentPage.Add(item);
        public void Clear() => CurrentPage.Clear();
        public bool Contains(T item) => CurrentPage.Contains(item);
        public void CopyTo(T[] array, int arrayIndex) => CurrentPage.CopyTo(array, arrayIndex);
        public int IndexOf(T item) => CurrentPage.IndexOf(item);
        public void Insert(int index, T item) => CurrentPage.Insert(index, item);
        public bool Remove(T item) => CurrentPage.Remove(item);
        public void RemoveAt(int index) => CurrentPage.RemoveAt(index);
        public IEnumerator<T> GetEnumerator() => CurrentPage.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => CurrentPage.GetEnumerator();
    }

    internal abstract class RequestBuilder
    {
        protected RequestBuilder(GraphServiceClient client, string url)
        {
            Client = client;
            Url = url;
        }

        protected GraphServiceClient Client { get; }

        protected string Url { get; }

        /// <summary>
        /// The URL of the item with this id (or user principal name) in the collection.
        /// </summary>
        protected string ItemUrl(string id) => Url + "/" + Uri.EscapeDataString(id);
    }

    internal abstract class GraphRequest
    {
        private readonly List<string> _queryOptions = new List<string>();

        protected GraphRequest(GraphServiceClient client, string url)
        {
            Client = client;
            Url = url;
        }

        protected GraphServiceClient Client { get; }

        private string Url { get; }

        internal string RequestUrl => _queryOptions.Count == 0 ? Url : Url + (Url.Contains("?") ? "&" : "?") + string.Join("&", _queryOptions);

        protected void AddQueryOption(string name, string value)
        {
            _queryOptions.Add(name + "=" + Uri.EscapeDataString(value));
        }
    }

    /// <summary>
    /// A request for one item.
    /// </summary>
    internal abstract class ItemRequest<T> : GraphRequest
    {
        protected ItemRequest(GraphServiceClient client, string url) : base(client, url)
        {
        }

        public Task<T> GetAsync(CancellationToken cancellationToken = default)
        {
            return Client.GetAsync<T>(RequestUrl, cancellationToken);
        }
    }

    /// <summary>
    /// A request for a page of a collection: TPageClass is the page it answers with, as TPage, and
    /// NextRequest makes the request (a TRequest) for the page at the next link.
    /// </summary>
    internal abstract class CollectionRequest<T, TPage, TPageClass, TRequest> : GraphRequest
        where TPageClass : CollectionPage<T, TRequest>, TPage, new()
    {
        protected CollectionRequest(GraphServiceClient client, string url) : base(client, url)
        {
        }

        public async Task<TPage> GetAsync(CancellationToken cancellationToken = default)
        {
            PageAnswer answer = await Client.GetAsync<PageAnswer>(RequestUrl, cancellationToken).ConfigureAwait(false);
            var page = new TPageClass();
            foreach (T item in answer.Value ?? new List<T>())
            {
                page.Add(item);
            }
            if (answer.NextLink != null)
            {
                page.NextPageRequest = NextRequest(answer.NextLink);
            }
            return page;
        }

        protected abstract TRequest NextRequest(string nextLink);

        private class PageAnswer
        {
            [JsonProperty("value")]
            public List<T> Value { get; set; }

            [JsonProperty("@odata.nextLink")]
            public string NextLink { get; set; }
        }
    }
}
