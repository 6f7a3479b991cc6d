/*
 * Reads categories, deleted listings and changed products for one store from the retail server,
 * and writes channel and listing publish status back to it. Each server call gets a store-scoped
 * manager from the factory and blocks on its async method through Task.Run and Wait, so every
 * public method except FailChannel is synchronous. GetCategories, GetDeletions and GetProducts are
 * lazy iterators: they request further pages only as the caller enumerates. GetSearchCriteria
 * starts a changed-products session, GetProducts reads it and EndReadChangedProducts closes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Prinerio.Storefront.Connector.D365v10CU35;
using Prinerio.Storefront.Connector.D365v10CU35.Configuration;
using Microsoft.Dynamics.Commerce.RetailProxy;

namespace Prinerio.Storefront.Connector.D365v10CU35.Staging
{
    public class CustomPublisher : ICustomPublisher
    {
        private readonly IManagerFactory _managerFactory;
        private readonly IRetailServerConfiguration _retailServerConfiguration;

        /// <summary>
        /// Used as Top for the catalog query in GetDeletions and GetProducts, which request only
        /// this one page of catalogs.
        /// </summary>
        protected virtual int CatalogPageSize => 1000;

        public CustomPublisher(IManagerFactory managerFactory, IRetailServerConfiguration retailServerConfiguration)
        {
            _managerFactory = managerFactory;
            _retailServerConfiguration = retailServerConfiguration;
        }

        /// <summary>
        /// Yields each category of the store's channel together with all of its attribute
        /// categories. Both levels page with CategoriesPageSize, and a page shorter than Top ends
        /// the loop. Example with size 100: 250 categories come back as pages of 100, 100 and 50,
        /// and the page of 50 stops the loop. With exactly 200, a third, empty request is made
        /// before stopping.
        /// </summary>
        public virtual IEnumerable<CategoryWrapper> GetCategories(string storeId)
        {
            var channelConfiguration = GetChannelConfiguration(storeId);
            var getCategoriesCriteria = new QueryResultSettings
            {
                Paging = new PagingInfo
                {
                    Top = _retailServerConfiguration.CategoriesPageSize,
                    Skip = 0
                }
            };

            IEnumerable<AttributeCategory> attributes;
            QueryResultSettings categoryAttributesCriteria;
            PagedResult<Category> currentPageCategories;

            do
            {
                currentPageCategories = GetCategoriesInternal(storeId, channelConfiguration.RecordId, getCategoriesCriteria);

                foreach (var category in currentPageCategories)
                {
                    var wrapper = new CategoryWrapper
                    {
                        Category = category,
                        AttributeCategories = new List<AttributeCategory>()
                    };
                    // A new criteria object per category restarts attribute paging at Skip 0.
                    categoryAttributesCriteria = new QueryResultSettings
                    {
                        Paging = new PagingInfo
                        {
                            Top = _retailServerConfiguration.CategoriesPageSize,
                            Skip = 0
                        }
                    };

                    do
                    {
                        attributes = GetAttributes(storeId, category.RecordId, categoryAttributesCriteria);
                        wrapper.AttributeCategories.AddRange(attributes);
                        // Skip grows by the configured size while the loop condition compares
                        // against Top; both hold the same value here.
                        categoryAttributesCriteria.Paging.Skip += _retailServerConfiguration.CategoriesPageSize;
                    } while (attributes.Count() == categoryAttributesCriteria.Paging.Top);

                    yield return wrapper;
                }

                // The next category page is requested only after every category on this page has
                // been yielded to the caller.
                getCategoriesCriteria.Paging.Skip += _retailServerConfiguration.CategoriesPageSize;
            } while (currentPageCategories.Count() == getCategoriesCriteria.Paging.Top);
        }

        /// <summary>
        /// Throws unless the channel status is Published or InProgress. InProgress is then set to
        /// Published with a null message, and a status that is already Published is not written
        /// again.
        /// </summary>
        public virtual void PublishChannel(string storeId)
        {
            var channelStatus = GetOnlineChannelPublishStatus(storeId);

            if (channelStatus != OnlineChannelPublishStatusType.Published && channelStatus != OnlineChannelPublishStatusType.InProgress)
            {
                throw new Exception($"Can not proceed to catalog publishing because channel has not been published successfully. Channel publishing status: {channelStatus}.");
            }

            if (channelStatus != OnlineChannelPublishStatusType.Published)
            {
                SetOnlineChannelPublishStatus(storeId, OnlineChannelPublishStatusType.Published, statusMessage: null);
            }
        }

        /// <summary>
        /// Awaits the manager directly instead of blocking, and records the Failed status with the
        /// error text as its message.
        /// </summary>
        public virtual async Task FailChannel(string storeId, string error)
        {
            var storeOperationsManager = _managerFactory.GetManager<IStoreOperationsManager>(storeId);
            await storeOperationsManager.SetOnlineChannelPublishStatus((int)OnlineChannelPublishStatusType.Failed, error);
        }

        /// <summary>
        /// Yields the deleted listings of each catalog from the single catalog page. It pages with
        /// DeletedListingsPageSize while the server reports more. Deletions without a ProductId are
        /// still yielded but get no status. A catalog's statuses are sent, one update call per
        /// non-empty page, only once the caller enumerates past that catalog's last deletion;
        /// stopping early sends none for the current catalog.
        /// </summary>
        public virtual IEnumerable<ListingIdentity> GetDeletions(string storeId)
        {
            var channelConfiguration = GetChannelConfiguration(storeId);
            var catalogsQuerySettings = new QueryResultSettings
            {
                Paging = new PagingInfo
                {
                    Top = CatalogPageSize,
                    Skip = 0
                }
            };

            var catalogs = GetCatalogs(storeId, channelConfiguration.RecordId, catalogsQuerySettings);

            foreach (var catalog in catalogs)
            {
                var catalogStatusLists = new List<List<ListingPublishStatus>>();

                var skip = 0L;
                bool? hasMorePublishedListings;
                do
                {
                    var deletedListingsResult = GetDeletedListings(storeId, catalog.RecordId, skip, _retailServerConfiguration.DeletedListingsPageSize);
                    // Skip advances before the result is inspected; with size 500 the requests use
                    // skip 0, 500, 1000 and so on.
                    skip += _retailServerConfiguration.DeletedListingsPageSize;

                    if (deletedListingsResult.DeletedListings.Count > 0)
                    {
                        var statuses = new List<ListingPublishStatus>(deletedListingsResult.DeletedListings.Count);
                        foreach (var deletion in deletedListingsResult.DeletedListings)
                        {
                            if (deletion.ProductId.HasValue)
                            {
                                var publishingStatus = CreatePublishingStatus(
                                    channelRecordId: channelConfiguration.RecordId,
                                    catalogId: catalog.RecordId,
                                    listingId: deletion.ProductId.Value,
                                    language: deletion.LanguageId,
                                    action: PublishingAction.Delete,
                                    tag: deletion.Tag);

                                statuses.Add(publishingStatus);
                            }

                            yield return deletion;
                        }

                        // A page whose deletions all lack a ProductId still adds an empty list,
                        // and that list is sent as an update of its own.
                        catalogStatusLists.Add(statuses);
                    }

                    hasMorePublishedListings = deletedListingsResult.HasMorePublishedListings;
                } while (hasMorePublishedListings.HasValue && hasMorePublishedListings.Value);

                foreach (var statusList in catalogStatusLists)
                {
                    UpdateListingPublishingStatus(storeId, statusList);
                }
            }
        }

        /// <summary>
        /// Blocks until the product manager has stored the statuses; a failure surfaces as an
        /// AggregateException from Wait.
        /// </summary>
        public virtual void UpdateListingPublishingStatus(string storeId, IEnumerable<ListingPublishStatus> publishStatuses)
        {
            var productManager = _managerFactory.GetManager<IProductManager>(storeId);
            Task.Run(async () => await productManager.UpdateListingPublishingStatus(publishStatuses)).Wait();
        }

        /// <summary>
        /// Like the other protected helpers below, this one is virtual so a subclass can replace
        /// the server call. It blocks with Wait, so failures arrive wrapped in an
        /// AggregateException.
        /// </summary>
        protected virtual DeletedListingsResult GetDeletedListings(string storeId, long catalogId, long skip, long deletedListingsPageSize)
        {
            var productManager = _managerFactory.GetManager<IProductManager>(storeId);
            var task = Task.Run(async () => await productManager.GetDeletedListings(catalogId, skip, deletedListingsPageSize));
            task.Wait();
            return task.Result;
        }

        protected virtual PagedResult<Category> GetCategoriesInternal(
            string storeId,
            long channelId,
            QueryResultSettings getCategoriesCriteria)
        {
            var categoryManager = _managerFactory.GetManager<ICategoryManager>(storeId);
            Task <PagedResult<Category>> task = Task.Run(async () => await categoryManager.GetCategories(channelId, getCategoriesCriteria));
            task.Wait();
            return task.Result;
        }

        protected virtual PagedResult<AttributeCategory> GetAttributes(string storeId, long categoryId, QueryResultSettings categoryAttributesCriteria)
        {
            var categoryManager = _managerFactory.GetManager<ICategoryManager>(storeId);
            Task<PagedResult<AttributeCategory>> task = Task.Run(async () => await categoryManager.GetAttributes(categoryId, categoryAttributesCriteria));
            task.Wait();
            return task.Result;
        }


        protected virtual OnlineChannelPublishStatusType GetOnlineChannelPublishStatus(string storeId)
        {
            var storeOperationsManager = _managerFactory.GetManager<IStoreOperationsManager>(storeId);
            var task = Task.Run(async () => await storeOperationsManager.GetOnlineChannelPublishStatus());
            task.Wait();
            // The integer from the server is cast to the enum without any range check.
            return (OnlineChannelPublishStatusType)task.Result;
        }

        protected virtual void SetOnlineChannelPublishStatus(string storeId, OnlineChannelPublishStatusType publishStatus, string statusMessage)
        {
            var storeOperationsManager = _managerFactory.GetManager<IStoreOperationsManager>(storeId);
            Task.Run(async () => await storeOperationsManager.SetOnlineChannelPublishStatus((int)publishStatus, statusMessage)).Wait();
        }

        /// <summary>
        /// Each public read method calls this first to get the channel RecordId, which then scopes
        /// the catalog, category and product queries.
        /// </summary>
        protected virtual ChannelConfiguration GetChannelConfiguration(string storeId)
        {
            var orgUnitManager = _managerFactory.GetManager<IOrgUnitManager>(storeId);
            var task = Task.Run(async () => await orgUnitManager.GetOrgUnitConfiguration());
            task.Wait();
            return task.Result;
        }

        protected virtual IReadOnlyCollection<ProductCatalog> GetCatalogs(string storeId, long channelId, QueryResultSettings catalogsQuerySettings)
        {
            var catalogManager = _managerFactory.GetManager<IProductCatalogManager>(storeId);
            var task = Task.Run(async () => await catalogManager.GetCatalogs(channelId, true, catalogsQuerySettings));
            task.Wait();

            // ToArray materializes the page so the catalogs can be enumerated more than once.
            return task.Result.ToArray();
        }

        /// <summary>
        /// Closes the session that GetSearchCriteria began, once GetProducts has been enumerated.
        /// </summary>
        public virtual void EndReadChangedProducts(string storeId, ReadChangedProductsSession readChangedProductsSession)
        {
            var productManager = _managerFactory.GetManager<IProductManager>(storeId);
            Task.Run(async () => await productManager.EndReadChangedProducts(readChangedProductsSession)).Wait();
        }

        protected virtual PagedResult<Product> GetReadChangedProducts(
            string storeId,
            ChangedProductsSearchCriteria changedProductsSearchCriteria,
            QueryResultSettings queryResultSettings)
        {
            var productManager = _managerFactory.GetManager<IProductManager>(storeId);
            var task = Task.Run(async () => await productManager.ReadChangedProducts(changedProductsSearchCriteria, queryResultSettings));
            task.Wait();
            return task.Result;
        }

        /// <summary>
        /// Begins a changed-products read for the store's channel and returns the session. The
        /// session's TotalNumberOfProducts bounds the paging in GetProducts.
        /// </summary>
        public virtual ReadChangedProductsSession GetSearchCriteria(string storeId)
        {
            var productManager = _managerFactory.GetManager<IProductManager>(storeId);
            var channelConfiguration = this.GetChannelConfiguration(storeId);
            var searchCriteria = new ChangedProductsSearchCriteria
            {
                Context = new ProjectionDomain
                {
                    ChannelId = channelConfiguration.RecordId
                }
            };
            Task<ReadChangedProductsSession> task = Task.Run(async () => await productManager.BeginReadChangedProducts(searchCriteria));
            task.Wait();
            return task.Result;
        }

        public virtual IReadOnlyCollection<string> GetLanguages(string storeId)
        {
            var channelConfiguration = this.GetChannelConfiguration(storeId);
            // Language ids are returned in the order the channel configuration lists them.
            return channelConfiguration.Languages.Select(language => language.LanguageId).ToArray();
        }

        /// <summary>
        /// Yields every changed product for each catalog, tagged with the channel and catalog
        /// record ids. Nothing is yielded when the session's TotalNumberOfProducts is 0 or less.
        /// </summary>
        public virtual IEnumerable<ProductWrapper> GetProducts(string storeId, ReadChangedProductsSession readChangedProductsSession)
        {
            var channelConfiguration = this.GetChannelConfiguration(storeId);
            var catalogsQuerySettings = new QueryResultSettings
            {
                Paging = new PagingInfo
                {
                    Top = CatalogPageSize,
                    Skip = 0
                }
            };

            var catalogs = GetCatalogs(storeId, channelConfiguration.RecordId, catalogsQuerySettings);
            var allProductCatalogIds = new List<long>();
            allProductCatalogIds.AddRange(catalogs.Select(productCatalog => productCatalog.RecordId));

            var changedProductsSearchCriteria = new ChangedProductsSearchCriteria
            {
                Context = new ProjectionDomain
                {
                    ChannelId = channelConfiguration.RecordId,
                }
            };

            var productsQuerySettings = new QueryResultSettings
            {
                Paging = new PagingInfo
                {
                    Top = _retailServerConfiguration.ProductListingPageSize,
                    Skip = 0
                }
            };

            // The caller's session object is modified in place, because its read counters are
            // reset for each catalog below.
            changedProductsSearchCriteria.Session = readChangedProductsSession;

            if (changedProductsSearchCriteria.Session.TotalNumberOfProducts > 0)
            {
                foreach (var productCatalogId in allProductCatalogIds)
                {
                    changedProductsSearchCriteria.Context.CatalogId = productCatalogId;
                    // The counters are reset so each catalog reads the session from its start.
                    changedProductsSearchCriteria.Session.NumberOfProductsRead = 0;
                    changedProductsSearchCriteria.Session.NumberOfProductsReadInCurrentPage = 0;

                    long skip = 0;
                    do
                    {
                        productsQuerySettings.Paging.Skip = skip;
                        var pageResult = GetReadChangedProducts(storeId, changedProductsSearchCriteria, productsQuerySettings);
                        foreach (var product in pageResult.Results)
                        {
                            yield return new ProductWrapper
                            {
                                Product = product,
                                ChannelId = channelConfiguration.RecordId,
                                CatalogId = productCatalogId
                            };
                        }

                        // The same session total bounds paging in every catalog. Example: with a
                        // total of 2500 and a page size of 1000, the skips are 0, 1000 and 2000,
                        // and the next value, 3000, stops the loop.
                        skip = productsQuerySettings.Paging.Skip.Value + productsQuerySettings.Paging.Top.Value;
                    } while (skip < changedProductsSearchCriteria.Session.TotalNumberOfProducts);
                }
            }
        }

        /// <summary>
        /// Builds the status for one listing. The status is always Published and stamped with the
        /// current UTC time, and the listing id is used both as ProductId and, as text, as
        /// ChannelListingId.
        /// </summary>
        public virtual ListingPublishStatus CreatePublishingStatus(
            long channelRecordId,
            long catalogId,
            long listingId,
            string language,
            PublishingAction action,
            string tag)
        {
            return new ListingPublishStatus
            {
                CatalogId = catalogId,
                ChannelId = channelRecordId,
                ChannelListingId = listingId.ToString(),
                LanguageId = language,
                AppliedActionValue = (int)action,
                PublishStatusValue = (int)OnlineChannelPublishStatusType.Published,
                ListingModifiedDateTime = DateTimeOffset.UtcNow,
                ProductId = listingId,
                Tag = tag
            };
        }
    }
}
