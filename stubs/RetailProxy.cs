// Stand-in for Microsoft's Dynamics 365 Commerce Retail proxy (Microsoft.Dynamics.Commerce.RetailProxy), which no
// registry here serves: the entities, manager interfaces and factory that the module uses. The managers are served
// by the in-process Retail Server stand-in (RetailServer.cs). Not Microsoft's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Dynamics.Commerce.RetailProxy.Authentication;
using Prinerio.Storefront.Stubs;

namespace Microsoft.Dynamics.Commerce.RetailProxy.Authentication
{
    public class ClientCredentialsToken
    {
        public ClientCredentialsToken(string token)
        {
            Token = token;
        }

        public string Token { get; }
    }
}

namespace Microsoft.Dynamics.Commerce.RetailProxy
{
    public class RetailServerContext
    {
        public Uri BaseUrl { get; private set; }
        public string OperatingUnitNumber { get; private set; }
        public ClientCredentialsToken Token { get; private set; }

        public static RetailServerContext Create(Uri baseUrl, string operatingUnitNumber, ClientCredentialsToken token) =>
            new RetailServerContext { BaseUrl = baseUrl, OperatingUnitNumber = operatingUnitNumber, Token = token };
    }

    public class ManagerFactory
    {
        private readonly IEntityManager _manager;

        private ManagerFactory(IEntityManager manager)
        {
            _manager = manager;
        }

        public static ManagerFactory Create(RetailServerContext context) => new ManagerFactory(RetailServer.Find(context.BaseUrl).Connect(context));

        /// <summary>
        /// Every manager type is the same connected object cast to T, so a T that object does not
        /// implement throws InvalidCastException here instead of giving a manager of its own.
        /// </summary>
        public T GetManager<T>() where T : IEntityManager => (T)_manager;
    }

    public interface IEntityManager
    {
    }

    public interface IStoreOperationsManager : IEntityManager
    {
        Task<int> GetOnlineChannelPublishStatus();
        Task SetOnlineChannelPublishStatus(int publishStatus, string statusMessage);
    }

    public interface IOrgUnitManager : IEntityManager
    {
        Task<ChannelConfiguration> GetOrgUnitConfiguration();
    }

    public interface ICategoryManager : IEntityManager
    {
        Task<PagedResult<Category>> GetCategories(long channelId, QueryResultSettings queryResultSettings);
        Task<PagedResult<AttributeCategory>> GetAttributes(long categoryId, QueryResultSettings queryResultSettings);
    }

    public interface IProductCatalogManager : IEntityManager
    {
        Task<PagedResult<ProductCatalog>> GetCatalogs(long channelId, bool activeOnly, QueryResultSettings queryResultSettings);
    }

    public interface IProductManager : IEntityManager
    {
        Task<ReadChangedProductsSession> BeginReadChangedProducts(ChangedProductsSearchCriteria changedProductSearchCriteria);
        Task<PagedResult<Product>> ReadChangedProducts(ChangedProductsSearchCriteria changedProductSearchCriteria, QueryResultSettings queryResultSettings);
        Task EndReadChangedProducts(ReadChangedProductsSession session);
        Task<DeletedListingsResult> GetDeletedListings(long catalogId, long skip, long top);
        Task UpdateListingPublishingStatus(IEnumerable<ListingPublishStatus> publishingStatuses);
    }

    public class PagedResult<T> : IEnumerable<T>
    {
        public PagedResult(IEnumerable<T> results)
        {
            Results = results.ToList();
        }

        public IReadOnlyList<T> Results { get; }
        public IEnumerator<T> GetEnumerator() => Results.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class PagingInfo
    {
        public long? Top { get; set; }
        public long? Skip { get; set; }
    }

    public class QueryResultSettings
    {
        public PagingInfo Paging { get; set; }
    }

    /// <summary>
    /// Only InProgress, Published and Failed are named here; the real type also names Unknown (0)
    /// and Draft (1).
    /// </summary>
    public enum OnlineChannelPublishStatusType
    {
        InProgress = 2,
        Published = 3,
        Failed = 4
    }

    public enum PublishingAction
    {
        Upsert = 1,
        Delete = 2
    }

    public class ChannelLanguage
    {
        public string LanguageId { get; set; }
    }

    public class ChannelConfiguration
    {
        public long RecordId { get; set; }
        public List<ChannelLanguage> Languages { get; set; } = new List<ChannelLanguage>();
    }

    public class TextValueTranslation
    {
        public string Language { get; set; }
        public string Text { get; set; }
    }

    public class CommercePropertyValue
    {
        public bool? BooleanValue { get; set; }
        public byte? ByteValue { get; set; }
        public DateTimeOffset? DateTimeOffsetValue { get; set; }
        public decimal? DecimalValue { get; set; }
        public int? IntegerValue { get; set; }
        public long? LongValue { get; set; }
        public string StringValue { get; set; }
    }

    public class CommerceProperty
    {
        public string Key { get; set; }
        public CommercePropertyValue Value { get; set; }
    }

    public class MediaLocation
    {
        public string Uri { get; set; }
        public string AltText { get; set; }
    }

    public class Category
    {
        public long RecordId { get; set; }
        public string Name { get; set; }
        public long? ParentCategory { get; set; }
        public List<TextValueTranslation> NameTranslations { get; set; } = new List<TextValueTranslation>();
        public List<CommerceProperty> ExtensionProperties { get; set; } = new List<CommerceProperty>();
        public List<MediaLocation> Images { get; set; } = new List<MediaLocation>();
    }

    public class AttributeCategory
    {
        public string KeyName { get; set; }
        public CommercePropertyValue Value { get; set; }
    }

    public class ProductCatalog
    {
        public long RecordId { get; set; }
    }

    public class RichMediaLocationsRichMediaLocation
    {
        public string Url { get; set; }
        public string AltText { get; set; }
    }

    public class RichMediaLocations
    {
        public List<RichMediaLocationsRichMediaLocation> Items { get; set; } = new List<RichMediaLocationsRichMediaLocation>();
    }

    public class ProductProperty
    {
        public string KeyName { get; set; }
        public string ValueString { get; set; }
        public int PropertyTypeValue { get; set; }
    }

    public class ProductPropertyTranslation
    {
        public string TranslationLanguage { get; set; }
        public List<ProductProperty> TranslatedProperties { get; set; } = new List<ProductProperty>();
    }

    public class ProductVariant
    {
        public long? DistinctProductVariantId { get; set; }
        public string ProductNumber { get; set; }
        public string Color { get; set; }
        public string Size { get; set; }
        public string Style { get; set; }
        public string Configuration { get; set; }
        public List<ProductPropertyTranslation> PropertiesAsList { get; set; } = new List<ProductPropertyTranslation>();
        public List<RichMediaLocations> Images { get; set; }
    }

    public class ProductVariantInformation
    {
        public List<ProductVariant> Variants { get; set; } = new List<ProductVariant>();
    }

    public class KitLineDefinition
    {
        public List<long> SubstituteProductIds { get; set; } = new List<long>();
    }

    public class KitComponentKey
    {
        public long DistinctProductId { get; set; }
    }

    public class KitVariantContent
    {
        public long KitVariantId { get; set; }
        public List<KitComponentKey> KitComponentKeyList { get; set; } = new List<KitComponentKey>();
    }

    public class KitDefinition
    {
        public List<KitLineDefinition> KitLineDefinitions { get; set; }
        public List<KitVariantContent> KitVariantToComponentMap { get; set; }
    }

    public class ProductCompositionInformation
    {
        public ProductVariantInformation VariantInformation { get; set; }
        public KitDefinition KitDefinition { get; set; }
    }

    public class RelatedProduct
    {
        public string RelationName { get; set; }
        public long? RelatedProductRecordId { get; set; }
    }

    /// <summary>
    /// Holds only a few of the real entity's many properties.
    /// </summary>
    public class Product
    {
        public long RecordId { get; set; }
        public string ItemId { get; set; }
        public string ProductName { get; set; }
        public bool IsKit { get; set; }
        public long? PrimaryCategoryId { get; set; }
        public List<long> CategoryIds { get; set; } = new List<long>();
        public List<ProductPropertyTranslation> ProductProperties { get; set; } = new List<ProductPropertyTranslation>();
        public List<RelatedProduct> RelatedProducts { get; set; } = new List<RelatedProduct>();
        public RichMediaLocations Image { get; set; }
        public ProductCompositionInformation CompositionInformation { get; set; }
    }

    public class ProjectionDomain
    {
        public long? ChannelId { get; set; }
        public long? CatalogId { get; set; }
    }

    public class ReadChangedProductsSession
    {
        public long? TotalNumberOfProducts { get; set; }
        public long? NumberOfProductsRead { get; set; }
        public long? NumberOfProductsReadInCurrentPage { get; set; }
    }

    public class ChangedProductsSearchCriteria
    {
        public ProjectionDomain Context { get; set; }
        public ReadChangedProductsSession Session { get; set; }
    }

    public class ListingIdentity
    {
        public long? ProductId { get; set; }
        public long? CatalogId { get; set; }
        public string LanguageId { get; set; }
        public string Tag { get; set; }
    }

    public class DeletedListingsResult
    {
        public List<ListingIdentity> DeletedListings { get; set; }
        public bool? HasMorePublishedListings { get; set; }
    }

    public class ListingPublishStatus
    {
        public long ChannelId { get; set; }
        public long CatalogId { get; set; }
        public long ProductId { get; set; }
        public string ChannelListingId { get; set; }
        public string LanguageId { get; set; }
        public int AppliedActionValue { get; set; }
        public int PublishStatusValue { get; set; }
        public DateTimeOffset? ListingModifiedDateTime { get; set; }
        public string StatusMessage { get; set; }
        public string Tag { get; set; }
    }
}
