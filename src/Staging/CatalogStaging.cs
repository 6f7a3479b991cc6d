/*
 * Turns a store's changed retail products and deleted listings into serialized staging documents
 * and saves them through the staging repository. Run starts a read session with the publisher and
 * loads the store languages. It then saves product and media documents chunk by chunk, then
 * deletion documents, and optionally ends the session. Products become either kit or plain product
 * DTOs with variations, properties, relations and per-language publishing statuses, and images
 * become media DTOs. Each DTO passes through the injected extenders before it is serialized. Run
 * must set the languages and profiling fields before any of the private builders use them.
 */
namespace Prinerio.Storefront.Connector.D365v10CU35.Staging
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    using Prinerio.Storefront.Connector.D365v10CU35.Staging.Extenders;

    using Microsoft.Dynamics.Commerce.RetailProxy;

    using Prinerio.Storefront.Connector.Common;
    using Prinerio.Storefront.Connector.Common.Catalog;
    using Prinerio.Storefront.Connector.Common.Settings;
    using Prinerio.Storefront.Connector.Common.Staging;
    using Prinerio.Storefront.Connector.D365v10CU35.Configuration;
    using Prinerio.Storefront.Connector.D365v10CU35.Staging.Extensions;
    using Prinerio.Storefront.Connector.Diagnostics;
    using Prinerio.Storefront.Connector.Extensions;

    public partial class CatalogStaging : ICatalogStaging
    {
        private readonly ICustomPublisher _customPublisher;

        private readonly ISerializer _serializer;

        private readonly IDatabaseStagingSettings _databaseStagingSettings;

        private readonly IStagingRepository _stagingRepository;

        private readonly IRetailServerConfiguration _retailServerConfiguration;

        /// <summary>
        /// Snapshot of the extenders in the order they were injected; they are applied one after
        /// another in that order.
        /// </summary>
        private readonly IReadOnlyCollection<IStagingProductExtender> _stagingProductExtenders;

        private readonly IReadOnlyCollection<IStagingProductKitExtender> _stagingProductKitExtenders;

        private readonly IReadOnlyCollection<IStagingCatalogMediaExtender> _stagingCatalogMediaExtenders;

        /// <summary>
        /// Set in Run from the publisher and read by CreateProductDto and CreateVariationDto, so
        /// those builders only work after Run has loaded it.
        /// </summary>
        private IReadOnlyCollection<string> _languages;

        /// <summary>
        /// The three profiling items are replaced on every Run and time the media, product and
        /// deletion saves of the chunk helpers.
        /// </summary>
        private IRuntimeProfilingItem _profilingItemMedia;

        private IRuntimeProfilingItem _profilingItemProducts;

        private IRuntimeProfilingItem _profilingItemDeletions;

        public CatalogStaging(
            ICustomPublisher customPublisher,
            ISerializer serializer,
            IDatabaseStagingSettings databaseStagingSettings,
            IStagingRepository stagingRepository,
            IEnumerable<IStagingProductExtender> stagingProductExtenders,
            IEnumerable<IStagingProductKitExtender> stagingProductKitExtenders,
            IEnumerable<IStagingCatalogMediaExtender> stagingCatalogMediaExtenders,
            IRetailServerConfiguration retailServerConfiguration)
        {
            // Every dependency is required; null throws ArgumentNullException.
            this._customPublisher = customPublisher ?? throw new ArgumentNullException(nameof(customPublisher));
            this._serializer = serializer ?? throw new ArgumentNullException(nameof(serializer));
            this._databaseStagingSettings = databaseStagingSettings ?? throw new ArgumentNullException(nameof(databaseStagingSettings));
            this._stagingRepository = stagingRepository ?? throw new ArgumentNullException(nameof(stagingRepository));
            this._retailServerConfiguration = retailServerConfiguration ?? throw new ArgumentNullException(nameof(retailServerConfiguration));
            // ToArray enumerates each extender sequence once, so later loops run over a fixed
            // array.
            this._stagingCatalogMediaExtenders = stagingCatalogMediaExtenders?.ToArray() ?? throw new ArgumentNullException(nameof(stagingCatalogMediaExtenders));
            this._stagingProductKitExtenders = stagingProductKitExtenders?.ToArray() ?? throw new ArgumentNullException(nameof(stagingProductKitExtenders));
            this._stagingProductExtenders = stagingProductExtenders?.ToArray() ?? throw new ArgumentNullException(nameof(stagingProductExtenders));
        }

        /// <summary>
        /// Chains the product extenders: each receives the DTO returned by the previous one, and
        /// with no extenders the input DTO is returned unchanged. Virtual so a subclass can replace
        /// the chain.
        /// </summary>
        protected virtual IProductDto ProductExtender(IProductDto productDto, Product product)
        {
            foreach (var stagingProductExtender in this._stagingProductExtenders)
            {
                productDto = stagingProductExtender.Extend(productDto, product);
            }

            return productDto;
        }

        /// <summary>
        /// Same chaining as ProductExtender, but for kit DTOs and the kit extenders.
        /// </summary>
        protected IProductKitDto ProductKitExtender(IProductKitDto productKitDto, Product product)
        {
            foreach (var stagingProductKitExtender in this._stagingProductKitExtenders)
            {
                productKitDto = stagingProductKitExtender.Extend(productKitDto, product);
            }

            return productKitDto;
        }

        /// <summary>
        /// Same chaining for media DTOs; each extender also receives the full, not deduplicated,
        /// location list.
        /// </summary>
        protected IEntryMediaDto MediaExtender(IEntryMediaDto entryMediaDto, IReadOnlyCollection<RichMediaLocationsRichMediaLocation> richMediaLocationsRichMediaLocation)
        {
            foreach (var stagingCatalogMediaExtender in this._stagingCatalogMediaExtenders)
            {
                entryMediaDto = stagingCatalogMediaExtender.Extend(entryMediaDto, richMediaLocationsRichMediaLocation);
            }

            return entryMediaDto;
        }

        /// <summary>
        /// Entry point for one store. The search criteria fetched first serve as the read session
        /// for GetProducts and for EndReadChangedProducts.
        /// </summary>
        public void Run(ImportContext context, IRuntimeProfilingItem profilingItem, bool endReadChangedProducts = true)
        {
            var readChangedProductsSession = this._customPublisher.GetSearchCriteria(context.StoreId);
            // A missing total counts as 0 for the profiling items below.
            var totalNumberOfProducts = readChangedProductsSession.TotalNumberOfProducts;

            var productRuntimeProfilingItem = profilingItem.CreateSubItem(
                "Staging products & media",
                totalNumberOfProducts.GetValueOrDefault());
            this._profilingItemMedia = productRuntimeProfilingItem.CreateSubItem("Media", 0);
            this._profilingItemProducts = productRuntimeProfilingItem.CreateSubItem(
                "Product",
                totalNumberOfProducts.GetValueOrDefault());
            this._profilingItemDeletions = productRuntimeProfilingItem.CreateSubItem("Staging product deletions", 0);

            // Languages must be loaded before any product chunk is staged, because the DTO
            // builders read _languages.
            this._languages = productRuntimeProfilingItem.Monitor(() => this._customPublisher.GetLanguages(context.StoreId));

            // The product sequence is split by ToChunks using ProductListingPageSize, and each
            // chunk is saved before the next is taken.
            foreach (var chunk in productRuntimeProfilingItem.Monitor(() => this._customPublisher.GetProducts(context.StoreId, readChangedProductsSession)).ToChunks(this._retailServerConfiguration.ProductListingPageSize))
            {
                this.StageProductChunk(chunk, context);
            }

            // Deletions are staged only after every product chunk has been saved.
            foreach (var chunk in this._profilingItemDeletions.Monitor(() => this._customPublisher.GetDeletions(context.StoreId)).ToChunks(this._retailServerConfiguration.ProductListingPageSize))
            {
                this.StageDeletionChunk(chunk, context);
            }

            // Passing false leaves the read session open so the caller can end it later.
            if (endReadChangedProducts)
            {
                this._customPublisher.EndReadChangedProducts(context.StoreId, readChangedProductsSession);
            }
        }

        /// <summary>
        /// Saves the product documents of the chunk first, then one media document per image set of
        /// the products and their variants.
        /// </summary>
        private void StageProductChunk(IReadOnlyCollection<ProductWrapper> chunk, ImportContext context)
        {
            this._profilingItemProducts.Monitor(() => this._stagingRepository.Save(this.GetProductsWithVariantsStagingDocuments(chunk, context)));
            this._profilingItemMedia.Monitor(() => this._stagingRepository.Save(
                this.GetProductImageStagingDocuments(chunk, context).Concat(this.GetVariationImageStagingDocuments(chunk, context))));
        }

        private void StageDeletionChunk(IReadOnlyCollection<ListingIdentity> chunk, ImportContext context)
        {
            this._profilingItemDeletions.Monitor(() => this._stagingRepository.Save(this.GetDeletionStagingDocuments(context, chunk)));
        }

        /// <summary>
        /// Lazy iterator: the deletion DTOs are built and checked only while Save enumerates the
        /// sequence, so a bad identity throws from inside the repository call.
        /// </summary>
        private IEnumerable<StagingDocument> GetDeletionStagingDocuments(ImportContext context, IEnumerable<ListingIdentity> listingIdentities)
        {
            foreach (var listingIdentity in listingIdentities)
            {
                var productDeletionDto = CreateProductDeletionDto(listingIdentity);

                // The "pd_" prefix keeps deletion keys apart from the "p_", "pk_" and "m_" keys
                // used for other documents.
                yield return new StagingDocument(
                    "pd_" + productDeletionDto.RecordId,
                    this._serializer.Serialize(productDeletionDto),
                    StagingType.ProductDeletion,
                    context.StoreId,
                    context.Group,
                    context.CurrentSet);
            }
        }

        /// <summary>
        /// Needs both ProductId and CatalogId and throws InvalidDataException if either is missing.
        /// LanguageId is copied as is and may be null.
        /// </summary>
        private static ProductDeletionDto CreateProductDeletionDto(ListingIdentity id)
        {
            if (!id.ProductId.HasValue)
            {
                throw new InvalidDataException("There is an ListingIdentity that doesn't have an ProductId..");
            }

            if (!id.CatalogId.HasValue)
            {
                throw new InvalidDataException($"The ListingIdentity {id.ProductId} doesn't have a CatalogId");
            }

            return new ProductDeletionDto
                       {
                           RecordId = id.ProductId.GetValueOrDefault().ToString(), 
                           CatalogId = id.CatalogId.GetValueOrDefault().ToString(), 
                           LanguageId = id.LanguageId
                       };
        }

        /// <summary>
        /// Yields one media document per product that has an Image. Kits are tagged ProductKitImage
        /// and other products ProductImage, and both use the product RecordId as key.
        /// </summary>
        private IEnumerable<StagingDocument> GetProductImageStagingDocuments(IEnumerable<ProductWrapper> products, ImportContext context)
        {
            return from x in products
                   where x.Product.Image != null
                   select CreateMediaStagingDocument(
                       x.Product.RecordId,
                       x.Product.Image.Items,
                       x.Product.IsKit ? StagingType.ProductKitImage : StagingType.ProductImage,
                       context);
        }

        /// <summary>
        /// Flattens each product's variants. Each non-null entry in a variant's Images becomes its
        /// own ProductVariantImage document keyed by the variant id, so a variant with two image
        /// entries yields two documents with the same m_ key.
        /// </summary>
        private IEnumerable<StagingDocument> GetVariationImageStagingDocuments(IEnumerable<ProductWrapper> products, ImportContext context)
        {
            return products
                .SelectMany(x => GetVariants(x.Product))
                .Where(variation => variation.Images != null)
                .SelectMany(variation => variation.Images, (variation, locations) => new { variation, locations })
                .Where(x => x.locations != null)
                .Select(x => new { x.variation.DistinctProductVariantId, Locations = x.locations.Items })
                .Select(x => CreateMediaStagingDocument(x.DistinctProductVariantId.GetValueOrDefault(), x.Locations, StagingType.ProductVariantImage, context));
        }

        /// <summary>
        /// Builds one media document for a record. The DTO holds the deduplicated media, while the
        /// extenders see every location.
        /// </summary>
        private StagingDocument CreateMediaStagingDocument(long recordId, IEnumerable<RichMediaLocationsRichMediaLocation> locations, StagingType stagingType, ImportContext context)
        {
            // Materialized once so the deduplication and the extender call work on the same items
            // without enumerating the source twice.
            var enumeratedLocations = locations.ToArray();

            var mediaDtos =
                enumeratedLocations.OrEmpty().Distinct(x => x.Url, StringComparer.OrdinalIgnoreCase).Select(CreateMediaDto)
                    .ToArray();

            var entryMediaDto = new EntryMediaDto
                                    {
                                        RecordId = recordId.ToString(), 
                                        Media = mediaDtos
                                    };

            var extendedEntryMediaDto = this.MediaExtender(entryMediaDto, enumeratedLocations);
            // Product, kit and variant media all share the "m_" prefix and are told apart only by
            // stagingType.
            return new StagingDocument(
                $"m_{recordId}",
                this._serializer.Serialize(extendedEntryMediaDto),
                stagingType,
                context.StoreId,
                context.Group,
                context.CurrentSet);
        }

        private static MediaDto CreateMediaDto(RichMediaLocationsRichMediaLocation media)
        {
            return new MediaDto
                       {
                           AltText = media.AltText, 
                           Url = Uri.UnescapeDataString(media.Url)
                       };
        }

        /// <summary>
        /// Lazy projection: documents are built as Save enumerates them.
        /// </summary>
        private IEnumerable<StagingDocument> GetProductsWithVariantsStagingDocuments(IEnumerable<ProductWrapper> products, ImportContext context)
        {
            return
                products.Select(product => this.CreateProductStagingDocument(product, context));
        }

        /// <summary>
        /// Kits and plain products get different DTO types, key prefixes ("pk_" versus "p_") and
        /// staging types. Each DTO is extended before it is serialized, but the key is taken from
        /// the unextended DTO's RecordId.
        /// </summary>
        private StagingDocument CreateProductStagingDocument(ProductWrapper productWrapper, ImportContext context)
        {
            var product = productWrapper.Product;
            if (product.IsKit)
            {
                var productKitDto = CreateProductKitDto(productWrapper);
                var extendedProductKitDto = this.ProductKitExtender(productKitDto, product);

                return new StagingDocument(
                    "pk_" + productKitDto.RecordId,
                    this._serializer.Serialize(extendedProductKitDto),
                    StagingType.ProductKit,
                    context.StoreId,
                    context.Group,
                    context.CurrentSet);
            }

            var productDto = this.CreateProductDto(productWrapper);
            var extendedProductDto = this.ProductExtender(productDto, product);
            return new StagingDocument(
                "p_" + productDto.RecordId,
                this._serializer.Serialize(extendedProductDto),
                StagingType.Product,
                context.StoreId,
                context.Group,
                context.CurrentSet);
        }

        /// <summary>
        /// Kits carry kit groups and a variant map instead of variations and per-language listings.
        /// </summary>
        private static ProductKitDto CreateProductKitDto(ProductWrapper productWrapper)
        {
            var product = productWrapper.Product;
            return new ProductKitDto
                                    {
                                        RecordId = product.RecordId.ToString(), 
                                        ProductKitName = product.ProductName, 
                                        CategoryId = GetValidCategoryId(product).ToString(), 
                                        Categories = product.CategoryIds.Select(x => x.ToString()).ToList(), 
                                        ProductKitGroups = GetKitLines(product), 
                                        Properties = CreatePropertyDtos(product.ProductProperties), 
                                        Relations = CreateRelationDtos(product), 
                                        ProductKitToVariationMap = product.ExtractVariantMap(), 
                                        CatalogId = productWrapper.CatalogId.ToString()
                                    };
        }

        /// <summary>
        /// Builds the product DTO. Its SerializedListings map each language to a serialized list of
        /// publishing statuses.
        /// </summary>
        private ProductDto CreateProductDto(ProductWrapper productWrapper)
        {
            var product = productWrapper.Product;
            var serializedListings = new Dictionary<string, string>();
            // Only languages that the product has translations for and that the store also
            // publishes are used, compared ignoring case. Intersect returns each language once, so
            // the dictionary Add below cannot receive a duplicate key. For example, translations
            // in en-us, EN-US and de-de against store languages en-us give a single en-us entry.
            foreach (var language in productWrapper.Product.ProductProperties.Select(x => x.TranslationLanguage).Intersect(this._languages, StringComparer.OrdinalIgnoreCase))
            {
                var listingPublishStatuses = this.CreateVariantListings(language, productWrapper);
                // The master product's own Upsert status is added after the variant statuses,
                // keyed by the product RecordId.
                listingPublishStatuses.Add(this._customPublisher.CreatePublishingStatus(productWrapper.ChannelId, productWrapper.CatalogId, product.RecordId, language, PublishingAction.Upsert, product.RecordId.ToString()));
                serializedListings.Add(language, this._serializer.Serialize(listingPublishStatuses));
            }

            return new ProductDto
                       {
                           RecordId = product.RecordId.ToString(), 
                           ProductName = product.ProductName, 
                           CategoryId = GetValidCategoryId(product).ToString(), 
                           Categories = product.CategoryIds.Select(x => x.ToString()).ToList(), 
                           Variations = GetVariants(productWrapper.Product).Select(this.CreateVariationDto).ToArray(), 
                           Properties = CreatePropertyDtos(product.ProductProperties), 
                           Relations = CreateRelationDtos(product), 
                           SerializedListings = serializedListings, 
                           CatalogId = productWrapper.CatalogId.ToString()
                       };
        }

        /// <summary>
        /// Maps a variant to a DTO. Its translated properties come first, followed by the four
        /// dimension values that are not blank.
        /// </summary>
        private VariationDto CreateVariationDto(ProductVariant variation)
        {
            var variationDto = new VariationDto
                                   {
                                       RecordId = variation.DistinctProductVariantId.GetValueOrDefault().ToString(), 
                                       ProductNumber = variation.ProductNumber, 
                                       Properties = CreatePropertyDtos(variation.PropertiesAsList)
                                   };

            if (!string.IsNullOrWhiteSpace(variation.Color))
            {
                // Dimension values have no language of their own, so they are attached to the
                // first store language. First throws if the store returned no languages and the
                // variant has any dimension value set.
                variationDto.Properties.Add(
                    PropertyDto.CreateProperty(
                        this._languages.First(),
                        "Color",
                        variation.Color));
            }

            if (!string.IsNullOrWhiteSpace(variation.Size))
            {
                variationDto.Properties.Add(
                    PropertyDto.CreateProperty(
                        this._languages.First(), 
                        "Size", 
                        variation.Size));
            }

            if (!string.IsNullOrWhiteSpace(variation.Style))
            {
                variationDto.Properties.Add(
                    PropertyDto.CreateProperty(
                        this._languages.First(),
                        "Style",
                        variation.Style));
            }

            if (!string.IsNullOrWhiteSpace(variation.Configuration))
            {
                variationDto.Properties.Add(
                    PropertyDto.CreateProperty(
                        this._languages.First(),
                        "Configuration",
                        variation.Configuration));
            }

            return variationDto;
        }

        /// <summary>
        /// One Upsert publishing status per variant for the given language, keyed by the variant
        /// id.
        /// </summary>
        private List<ListingPublishStatus> CreateVariantListings(string language, ProductWrapper productWrapper)
        {
            return GetVariants(productWrapper.Product).Select(x =>
            {
                var distinctProductVariantId = x.DistinctProductVariantId.GetValueOrDefault();
                return this._customPublisher.CreatePublishingStatus(productWrapper.ChannelId, productWrapper.CatalogId, distinctProductVariantId, language, PublishingAction.Upsert, distinctProductVariantId.ToString());
            }).ToList();
        }

        /// <summary>
        /// Returns no variants when CompositionInformation is null. If any variant lacks a
        /// DistinctProductVariantId, the whole product is rejected with InvalidDataException, which
        /// lets callers use GetValueOrDefault on the id.
        /// </summary>
        private static IEnumerable<ProductVariant> GetVariants(Product product)
        {
            if (product.CompositionInformation == null)
            {
                return Enumerable.Empty<ProductVariant>();
            }

            if (product.CompositionInformation.VariantInformation.Variants.Any(productVariant => !productVariant.DistinctProductVariantId.HasValue))
            {
                throw new InvalidDataException($"Product {product.RecordId} ({product.ItemId}) has a variation without a DistinctProductVariantId");
            }

            return product.CompositionInformation.VariantInformation.Variants;
        }

        /// <summary>
        /// Falls back to the first listed category when the primary one is missing or 0. For
        /// example, PrimaryCategoryId null with CategoryIds [12, 40] gives 12, and with no
        /// categories at all the result is 0.
        /// </summary>
        private static long GetValidCategoryId(Product product)
        {
            if (product.PrimaryCategoryId.GetValueOrDefault() == 0)
            {
                return product.CategoryIds.FirstOrDefault();
            }

            return product.PrimaryCategoryId.GetValueOrDefault();
        }

        /// <summary>
        /// Turns each kit line into a group named by its position ("0", "1", ...) that holds the
        /// ids of its substitute products. A missing or empty kit definition gives an empty list.
        /// </summary>
        private static List<ProductKitGroup> GetKitLines(Product productKit)
        {
            var productCompositionInformation = productKit.CompositionInformation;
            if (productCompositionInformation?.KitDefinition?.KitLineDefinitions == null || !productCompositionInformation.KitDefinition.KitLineDefinitions.Any())
            {
                return new List<ProductKitGroup>();
            }

            var kitLines = new List<ProductKitGroup>();
            var counter = 0;
            foreach (var kitLine in productCompositionInformation.KitDefinition.KitLineDefinitions)
            {
                var kitLinePart = new ProductKitGroup
                                      {
                                          GroupName = counter.ToString(), 
                                          RecordIds = kitLine.SubstituteProductIds.Select(x => x.ToString()).ToList()
                                      };
                kitLines.Add(kitLinePart);
                counter++;
            }

            return kitLines;
        }

        /// <summary>
        /// Merges translations into one DTO per property key name. The first occurrence fixes the
        /// property type, and each translation then adds its value under its language. For example,
        /// "Material" in en-us and de-de gives one DTO with two language values.
        /// </summary>
        private static ICollection<IPropertyDto> CreatePropertyDtos(IEnumerable<ProductPropertyTranslation> propertyTranslations)
        {
            var propertyDict = new Dictionary<string, IPropertyDto>();
            foreach (var propertyTranslation in propertyTranslations)
            {
                var language = propertyTranslation.TranslationLanguage;
                foreach (var property in propertyTranslation.TranslatedProperties)
                {
                    // Key names are matched with the dictionary's default comparer, which is case
                    // sensitive.
                    var propertyDto = propertyDict.GetValueOrDefault(property.KeyName);
                    if (propertyDto == null)
                    {
                        propertyDto = CreatePropertyDto(property);
                        propertyDict.Add(propertyDto.KeyName, propertyDto);
                    }

                    propertyDto.Value.Add(property.ValueString, language);
                }
            }

            return propertyDict.Values.ToList();
        }

        /// <summary>
        /// Enum.Parse maps the property type's text to PropertyType. A name or number that matches
        /// no member throws ArgumentException.
        /// </summary>
        private static PropertyDto CreatePropertyDto(ProductProperty property)
        {
            return new PropertyDto
                       {
                           KeyName = property.KeyName, 
                           PropertyType = (PropertyType)Enum.Parse(typeof(PropertyType), property.PropertyTypeValue.ToString())
                       };
        }

        /// <summary>
        /// A relation without a related record id is written as "0".
        /// </summary>
        private static ICollection<IRelationDto> CreateRelationDtos(Product product)
        {
            return product.RelatedProducts.Select(
                x => new RelationDto
                         {
                             RelationName = x.RelationName, 
                             RelatedProductRecordId = x.RelatedProductRecordId.GetValueOrDefault().ToString()
                         }).ToArray();
        }
    }
}
