namespace Prinerio.Storefront.Connector.D365v10CU35.Staging
{
    using Microsoft.Dynamics.Commerce.RetailProxy;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    /// <summary>
    /// Every member takes storeId. FailChannel returns a Task while the others are synchronous, so
    /// callers must await it to see its completion or errors.
    /// </summary>
    public interface ICustomPublisher
    {
        /// <summary>
        /// Publishes a channel
        /// </summary>
        void PublishChannel(string storeId);

        /// <summary>
        /// Fails a channel
        /// </summary>
        Task FailChannel(string storeId, string error);

        /// <summary>
        /// Gets product categories to publish.
        /// </summary>
        IEnumerable<CategoryWrapper> GetCategories(string storeId);

        /// <summary>
        /// Gets the deletions to publish.
        /// </summary>
        IEnumerable<ListingIdentity> GetDeletions(string storeId);

        /// <summary>
        /// Gets the products to publish.
        /// </summary>
        IEnumerable<ProductWrapper> GetProducts(string storeId, ReadChangedProductsSession readChangedProductsSession);

        /// <summary>
        /// End read of changed products.
        /// </summary>
        void EndReadChangedProducts(string storeId, ReadChangedProductsSession readChangedProductsSession);

        /// <summary>
        /// Gets the search criteria used when querying for products
        /// </summary>
        ReadChangedProductsSession GetSearchCriteria(string storeId);

        /// <summary>
        /// Gets a list of all active catalog languages.
        /// </summary>
        IReadOnlyCollection<string> GetLanguages(string storeId);

        /// <summary>
        /// Takes a sequence of statuses, which CreatePublishingStatus below can build.
        /// </summary>
        void UpdateListingPublishingStatus(string storeId, IEnumerable<ListingPublishStatus> publishStatuses);

        /// <summary>
        /// Each status names a channel record, catalog, listing and language, plus an action and a
        /// free-form tag.
        /// </summary>
        ListingPublishStatus CreatePublishingStatus(
            long channelRecordId,
            long catalogId,
            long listingId,
            string language,
            PublishingAction action,
            string tag);
    }
}
