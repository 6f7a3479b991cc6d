// Stand-in for the Dynamics 365 Commerce Retail Server, hosted in process: channel data per operating unit number
// (store id), loaded from a JSON file and hosted under a base URL. ManagerFactory finds it by the context's URL.
// It pages by Skip/Top, keeps the channel's publish status, opens and ends changed-products sessions, pages
// deleted listings and records the listing statuses that it is sent. Not Microsoft's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Dynamics.Commerce.RetailProxy;
using Newtonsoft.Json;

namespace Prinerio.Storefront.Stubs
{
    public class RetailCatalog : ProductCatalog
    {
        public List<Product> Products { get; set; } = new List<Product>();
        public List<ListingIdentity> DeletedListings { get; set; } = new List<ListingIdentity>();
    }

    public class RetailChannel
    {
        public ChannelConfiguration Configuration { get; set; } = new ChannelConfiguration();
        public int PublishStatus { get; set; }
        public string StatusMessage { get; set; }
        public List<Category> Categories { get; set; } = new List<Category>();
        public Dictionary<long, List<AttributeCategory>> Attributes { get; set; } = new Dictionary<long, List<AttributeCategory>>();
        public List<RetailCatalog> Catalogs { get; set; } = new List<RetailCatalog>();
        public List<ReadChangedProductsSession> OpenSessions { get; } = new List<ReadChangedProductsSession>();
    }

    public class RetailServer
    {
        private static readonly Dictionary<Uri, RetailServer> Hosted = new Dictionary<Uri, RetailServer>();

        public Dictionary<string, RetailChannel> Channels { get; private set; }
        public List<ListingPublishStatus> ListingStatuses { get; } = new List<ListingPublishStatus>();

        public static RetailServer Host(Uri baseUrl, string dataFile)
        {
            var server = new RetailServer { Channels = JsonConvert.DeserializeObject<Dictionary<string, RetailChannel>>(File.ReadAllText(dataFile)) };
            lock (Hosted)
            {
                Hosted[baseUrl] = server;
            }
            return server;
        }

        public static RetailServer Find(Uri baseUrl)
        {
            lock (Hosted)
            {
                return Hosted.TryGetValue(baseUrl, out var server) ? server : throw new InvalidOperationException($"No Retail Server is hosted at {baseUrl}.");
            }
        }

        public IEntityManager Connect(RetailServerContext context)
        {
            // Only checks that a token is present; any non-empty value is accepted, whereas the
            // real Retail Server validates the token.
            if (string.IsNullOrEmpty(context.Token?.Token))
                throw new UnauthorizedAccessException("The Retail Server refuses a request without a token.");
            if (!Channels.TryGetValue(context.OperatingUnitNumber, out var channel))
                throw new InvalidOperationException($"The Retail Server has no channel for operating unit {context.OperatingUnitNumber}.");

            return new ChannelManager(this, channel);
        }
    }

    public class ChannelManager : IStoreOperationsManager, IOrgUnitManager, ICategoryManager, IProductCatalogManager, IProductManager
    {
        private readonly RetailServer _server;
        private readonly RetailChannel _channel;

        public ChannelManager(RetailServer server, RetailChannel channel)
        {
            _server = server;
            _channel = channel;
        }

        public Task<int> GetOnlineChannelPublishStatus() => Task.FromResult(_channel.PublishStatus);

        public Task SetOnlineChannelPublishStatus(int publishStatus, string statusMessage)
        {
            _channel.PublishStatus = publishStatus;
            _channel.StatusMessage = statusMessage;
            return Task.CompletedTask;
        }

        public Task<ChannelConfiguration> GetOrgUnitConfiguration() => Task.FromResult(_channel.Configuration);

        public Task<PagedResult<Category>> GetCategories(long channelId, QueryResultSettings queryResultSettings) =>
            Page(_channel.Categories, queryResultSettings.Paging);

        public Task<PagedResult<AttributeCategory>> GetAttributes(long categoryId, QueryResultSettings queryResultSettings) =>
            Page(_channel.Attributes.GetValueOrDefault(categoryId) ?? new List<AttributeCategory>(), queryResultSettings.Paging);

        /// <summary>
        /// channelId and activeOnly are ignored, so every catalog of the channel is returned, where
        /// the real call filters by them.
        /// </summary>
        public Task<PagedResult<ProductCatalog>> GetCatalogs(long channelId, bool activeOnly, QueryResultSettings queryResultSettings) =>
            Page<ProductCatalog>(_channel.Catalogs, queryResultSettings.Paging);

        public Task<ReadChangedProductsSession> BeginReadChangedProducts(ChangedProductsSearchCriteria changedProductSearchCriteria)
        {
            var session = new ReadChangedProductsSession { TotalNumberOfProducts = _channel.Catalogs.Sum(x => x.Products.Count) };
            _channel.OpenSessions.Add(session);
            return Task.FromResult(session);
        }

        /// <summary>
        /// Returns the catalog's whole product list on every call, not only changed products, and
        /// never sets the session's read counts, unlike the real call, which pages through the
        /// session's changes.
        /// </summary>
        public Task<PagedResult<Product>> ReadChangedProducts(ChangedProductsSearchCriteria changedProductSearchCriteria, QueryResultSettings queryResultSettings)
        {
            if (!_channel.OpenSessions.Contains(changedProductSearchCriteria.Session))
                throw new InvalidOperationException("The changed-products session is not open.");

            return Page(Catalog(changedProductSearchCriteria.Context.CatalogId).Products, queryResultSettings.Paging);
        }

        public Task EndReadChangedProducts(ReadChangedProductsSession session)
        {
            _channel.OpenSessions.Remove(session);
            return Task.CompletedTask;
        }

        public Task<DeletedListingsResult> GetDeletedListings(long catalogId, long skip, long top)
        {
            var deletedListings = Catalog(catalogId).DeletedListings;
            return Task.FromResult(new DeletedListingsResult
            {
                DeletedListings = deletedListings.Skip((int)skip).Take((int)top).ToList(),
                HasMorePublishedListings = skip + top < deletedListings.Count
            });
        }

        public Task UpdateListingPublishingStatus(IEnumerable<ListingPublishStatus> publishingStatuses)
        {
            lock (_server.ListingStatuses)
            {
                _server.ListingStatuses.AddRange(publishingStatuses);
            }
            return Task.CompletedTask;
        }

        private RetailCatalog Catalog(long? catalogId) =>
            _channel.Catalogs.SingleOrDefault(x => x.RecordId == catalogId) ?? throw new InvalidOperationException($"The channel has no catalog {catalogId}.");

        private static Task<PagedResult<T>> Page<T>(IEnumerable<T> items, PagingInfo paging) =>
            Task.FromResult(new PagedResult<T>(items.Skip((int)paging.Skip.GetValueOrDefault()).Take((int)(paging.Top ?? int.MaxValue))));
    }
}
