/*
 * Records the publishing outcome of product listings. Each Mark method takes one or more
 * serialized arrays of listing status records, deserializes and flattens them, and passes them to
 * a shared helper. The helper stamps every record with the matching publish status value, plus the
 * error text for failures. It then sends the whole batch to the custom publisher in one call,
 * keyed by the configured store id. No state is kept between calls beyond the three injected
 * dependencies.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Prinerio.Storefront.Connector.Catalog;
using Prinerio.Storefront.Connector.D365v10CU35.Staging;
using Prinerio.Storefront.Connector.Settings;
using Prinerio.Storefront.Connector.Common;
using ListingPublishStatus = Microsoft.Dynamics.Commerce.RetailProxy.ListingPublishStatus;
using OnlineChannelPublishStatusType = Microsoft.Dynamics.Commerce.RetailProxy.OnlineChannelPublishStatusType;

namespace Prinerio.Storefront.Connector.D365v10CU35
{
    public class ProductListingRepository : IProductListingRepository
    {        
        private readonly IChannelConfiguration _channelConfiguration;
        private readonly ISerializer _serializer;
        private readonly ICustomPublisher _customPublisher;
        
        public ProductListingRepository(IChannelConfiguration channelConfiguration, ISerializer serializer, ICustomPublisher customPublisher)
        {
            // Each dependency is checked at construction, so a missing one fails here with
            // ArgumentNullException rather than on the first Mark call.
            _channelConfiguration = channelConfiguration ?? throw new ArgumentNullException(nameof(channelConfiguration));
            _serializer = serializer ?? throw new ArgumentNullException(nameof(serializer));
            _customPublisher = customPublisher ?? throw new ArgumentNullException(nameof(customPublisher));
        }

        public void StorePublishedIds(string catalogId, string language, IEnumerable<string> products)
        {
            //No need to store ids in this version. They are stored as a listing status in listingPublish(In)Progress/Failed/Success methods
        }

        public void MarkListingsAsInProgress(params string[] serializedListings)
        {
            // SelectMany is lazy, so deserialization only runs when the helper enumerates the
            // sequence. For example, two strings holding 3 and 2 records produce 5 records sent in
            // a single publisher call.
            var listings = serializedListings.SelectMany(x => _serializer.Deserialize<ListingPublishStatus[]>(x));
            UpdateListingPublishingStatus(listings, ProductListingStatus.InProgress);
        }

        public void MarkListingsAsFailed(string errorMessage, params string[] serializedListings)
        {
            var listings = serializedListings.SelectMany(x => _serializer.Deserialize<ListingPublishStatus[]>(x));
            UpdateListingPublishingStatus(listings, ProductListingStatus.Failed, errorMessage);
        }

        public void MarkListingsAsSuccess(params string[] serializedListings)
        {
            var listings = serializedListings.SelectMany(x => _serializer.Deserialize<ListingPublishStatus[]>(x));
            UpdateListingPublishingStatus(listings, ProductListingStatus.Successful);
        }

        /// <summary>
        /// The records are changed in place and then forwarded. A status outside the three handled
        /// cases leaves PublishStatusValue untouched, but the record is still added and sent.
        /// errorMessage is only applied for Failed.
        /// </summary>
        private void UpdateListingPublishingStatus(IEnumerable<ListingPublishStatus> listings, ProductListingStatus status, string errorMessage = null)
        {
            // Collecting into a list makes all deserialization and mutation finish before the
            // publisher sees the batch.
            var updatedListings = new List<ListingPublishStatus>();
            foreach (var listing in listings)
            {
                switch (status)
                {
                    case ProductListingStatus.Successful:
                        listing.PublishStatusValue = (int)OnlineChannelPublishStatusType.Published;
                        break;
                    case ProductListingStatus.Failed:
                        listing.StatusMessage = errorMessage;
                        listing.PublishStatusValue = (int)OnlineChannelPublishStatusType.Failed;
                        break;
                    case ProductListingStatus.InProgress:
                        listing.PublishStatusValue = (int)OnlineChannelPublishStatusType.InProgress;
                        break;
                }
                updatedListings.Add(listing);
            }
            // This runs even when no records were supplied, in which case the publisher receives
            // an empty list.
            _customPublisher.UpdateListingPublishingStatus(_channelConfiguration.StoreId, updatedListings);
            
        }
    }
}
