/*
 * Stages one store's channel data. Run first fetches category wrappers from the custom publisher,
 * then saves a store document, a single category-tree document and one media document per
 * category, and finally publishes the channel. Run also creates the profiling sub-items that the
 * category and media staging read through shared fields, so those private methods only work after
 * Run has set them. Each store, category-tree and media DTO is passed through its registered
 * extenders in order, each extender receiving the previous one's result. Category properties merge
 * extension properties, name translations and attribute categories, tagging values with the
 * default language or with the translation's own language.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prinerio.Storefront.Connector.Common;
using Prinerio.Storefront.Connector.Common.Catalog;
using Prinerio.Storefront.Connector.Common.Settings;
using Prinerio.Storefront.Connector.Common.Staging;
using Prinerio.Storefront.Connector.D365v10CU35.Staging.Extenders;
using Prinerio.Storefront.Connector.Diagnostics;
using Prinerio.Storefront.Connector.Entities;
using Prinerio.Storefront.Connector.Extensions;
using Prinerio.Storefront.Connector.Settings;
using Microsoft.Dynamics.Commerce.RetailProxy;

namespace Prinerio.Storefront.Connector.D365v10CU35.Staging
{
    public partial class ChannelStaging : IChannelStaging
    {
        private readonly IStagingRepository _stagingRepository;
        private readonly ISerializer _serializer;
        private readonly IDatabaseStagingSettings _databaseStagingSettings;
        private readonly ICustomPublisher _customPublisher;
        private readonly IReadOnlyCollection<IStagingStoreExtender> _stagingStoreExtenders;
        private readonly IReadOnlyCollection<IStagingCategoryTreeExtender> _stagingCategoryTreeExtenders;
        private readonly IReadOnlyCollection<IStagingChannelMediaExtender> _stagingChannelMediaExtenders;

        private readonly string _defaultLanguage;

        /// <summary>
        /// Set on every Run and read by StageCategories; because they are instance fields,
        /// overlapping Run calls on one instance would overwrite each other's profiling items.
        /// </summary>
        private IRuntimeProfilingItem _profilingItemMedia;
        private IRuntimeProfilingItem _profilingItemCategories;

        public ChannelStaging(IStagingRepository stagingRepository, ISerializer serializer, ILanguageInformation languageInformation, IChannelConfiguration channelConfiguration, IDatabaseStagingSettings databaseStagingSettings, ICustomPublisher customPublisher, IEnumerable<IStagingStoreExtender> stagingStoreExtenders, IEnumerable<IStagingCategoryTreeExtender> stagingCategoryTreeExtenders, IEnumerable<IStagingChannelMediaExtender> stagingChannelMediaExtenders)
        {
            if (channelConfiguration == null)
                throw new ArgumentNullException(nameof(channelConfiguration));

            if (languageInformation == null)
                throw new ArgumentNullException(nameof(languageInformation));

            _stagingRepository = stagingRepository ?? throw new ArgumentNullException(nameof(stagingRepository));
            _serializer = serializer ?? throw new ArgumentNullException(nameof(serializer));
            _databaseStagingSettings = databaseStagingSettings ?? throw new ArgumentNullException(nameof(databaseStagingSettings));
            _customPublisher = customPublisher ?? throw new ArgumentNullException(nameof(customPublisher));
            // ToArray materialises each injected sequence once, so every extension pass walks the
            // same fixed set; a null sequence throws here instead of at first use.
            _stagingStoreExtenders = stagingStoreExtenders?.ToArray() ?? throw new ArgumentNullException(nameof(stagingStoreExtenders));
            _stagingCategoryTreeExtenders = stagingCategoryTreeExtenders?.ToArray() ?? throw new ArgumentNullException(nameof(stagingCategoryTreeExtenders));
            _stagingChannelMediaExtenders = stagingChannelMediaExtenders?.ToArray() ?? throw new ArgumentNullException(nameof(stagingChannelMediaExtenders));

            // Only the default language is kept from languageInformation; it tags every
            // single-language property value this class builds.
            _defaultLanguage = languageInformation.DefaultLanguage;
        }

        /// <summary>
        /// Applies store extenders in collection order, each one's return value replacing the DTO;
        /// with no extenders the input comes back unchanged.
        /// </summary>
        public IStoreDto StoreExtender(IStoreDto storeDto)
        {
            foreach (var extender in this._stagingStoreExtenders)
            {
                storeDto = extender.Extend(storeDto);
            }

            return storeDto;
        }

        /// <summary>
        /// Same chaining as StoreExtender; the raw categories and the attributes-by-record-id map
        /// are handed unchanged to every extender so each can read source data the DTO lacks.
        /// </summary>
        public ICategoryTreeDto CategoryExtender(ICategoryTreeDto categoryTreeDto, IReadOnlyCollection<Category> categories, IDictionary<long, IEnumerable<AttributeCategory>> attributesByCategory)
        {
            foreach (var extender in this._stagingCategoryTreeExtenders)
            {
                categoryTreeDto = extender.Extend(categoryTreeDto, categories, attributesByCategory);
            }

            return categoryTreeDto;
        }

        public IEntryMediaDto MediaExtender(IEntryMediaDto mediaDto, IReadOnlyCollection<MediaLocation> mediaLocations)
        {
            foreach (var extender in this._stagingChannelMediaExtenders)
            {
                mediaDto = extender.Extend(mediaDto, mediaLocations);
            }

            return mediaDto;
        }

        /// <summary>
        /// Only the category fetch is guarded: if it throws and failChannelOnError is true, the
        /// channel is marked failed with the full exception text before the exception is rethrown.
        /// Failures later in staging or publishing propagate without FailChannel being called.
        /// </summary>
        public void Run(ImportContext context, IRuntimeProfilingItem profilingItem, bool failChannelOnError = false)
        {
            var profilingItemCategoryMedia = profilingItem.CreateSubItem("Catalog and Categories with Media");
            _profilingItemMedia = profilingItemCategoryMedia.CreateSubItem("Media");
            _profilingItemCategories = profilingItemCategoryMedia.CreateSubItem("Category");

            CategoryWrapper[] categories;
            try
            {
                // ToArray inside Monitor forces the publisher's enumeration within the profiled
                // block, and the single array then feeds both the category tree and the media
                // documents.
                categories = profilingItemCategoryMedia.Monitor(() => _customPublisher.GetCategories(context.StoreId).ToArray());
            }
            catch (Exception ex)
            {
                if (failChannelOnError)
                {
                    _customPublisher.FailChannel(context.StoreId, ex.ToString());
                }
                throw;
            }

            // The store is staged before categories, and PublishChannel is reached only when both
            // stages finished without throwing.
            StageStore(context, profilingItem);
            StageCategories(context, categories);

            _customPublisher.PublishChannel(context.StoreId);
        }

        private void StageStore(ImportContext context, IRuntimeProfilingItem profilingItem)
        {
            // Uses Run's top-level profiling item, so "Staging store" sits beside "Catalog and
            // Categories with Media" rather than under it.
            var profilingItemStore = profilingItem.CreateSubItem("Staging store");
            profilingItemStore.Monitor(() =>
            {
                var storeDto = CreateStoreDto(context.StoreId);

                var extendedStoreDto = StoreExtender(storeDto);

                var stagingDocument = new StagingDocument(
                    "store",
                    _serializer.Serialize(extendedStoreDto),
                    StagingType.Store,
                    context.StoreId,
                    context.Group,
                    context.CurrentSet
                );
                _stagingRepository.Save(stagingDocument);
            });
        }

        private void StageCategories(ImportContext context, CategoryWrapper[] categories)
        {
            // The tree is saved as one document; the media documents come from a lazy Select, so
            // building them and running media extenders happens as the repository enumerates the
            // sequence, inside the media Monitor.
            _profilingItemCategories.Monitor(() => _stagingRepository.Save(GetCategoriesStagingDocument(categories, context)));
            _profilingItemMedia.Monitor(() => _stagingRepository.Save(GetCategoryMediaStagingDocuments(categories, context)));
        }

        private IEnumerable<StagingDocument> GetCategoryMediaStagingDocuments(IEnumerable<CategoryWrapper> categoryWrappers , ImportContext context)
        {
            var categories = categoryWrappers.Select(x => x.Category);
            // Every category yields one media document keyed by its own record id, whether or not
            // it has images.
            return categories.Select(x => CreateMediaStagingDocument(context, x.RecordId, x.Images, StagingType.CategoryMedia));
        }

        private StagingDocument GetCategoriesStagingDocument(CategoryWrapper[] categoryWrappers, ImportContext context)
        {
            var categoryNodeDtos = categoryWrappers.Select(CreateCategoryDto);

            var categoryTreeDto = new CategoryTreeDto(categoryNodeDtos.ToArray());
            var categoryTreeExtended = CategoryExtender(
                categoryTreeDto,
                categoryWrappers.Select(x => x.Category).ToArray(),
                categoryWrappers.ToDictionary(x => x.Category.RecordId, y => (IEnumerable<AttributeCategory>)y.AttributeCategories)
                );

            return new StagingDocument(
                "categories",
                _serializer.Serialize(categoryTreeExtended),
                StagingType.Categories,
                context.StoreId,
                context.Group,
                context.CurrentSet
            );
        }

        /// <summary>
        /// Property order is extension properties, then the multilingual Name (only if translations
        /// exist), then attribute categories. A null ParentCategory becomes 0 through
        /// GetValueOrDefault, which ParseParentCategory turns back into null: for example, category
        /// 42 with parent 7 gets RecordId "42" and ParentCategory "7", while a root category gets
        /// no parent.
        /// </summary>
        private CategoryNodeDto CreateCategoryDto(CategoryWrapper categoryWrapper)
        {
            var category = categoryWrapper.Category;

            return new CategoryNodeDto
            {
                Name = category.Name,
                ParentCategory = ParseParentCategory(category.ParentCategory.GetValueOrDefault()),
                RecordId = category.RecordId.ToString(),
                Properties = category.ExtensionProperties.Select(CreatePropertyDto)
                    .Concat(CreatePropertyForName(category.NameTranslations))
                    .Concat(categoryWrapper.AttributeCategories.Select(CreatePropertyDto)).ToArray()
            };
        }

        private StagingDocument CreateMediaStagingDocument(ImportContext context, long recordId, IEnumerable<MediaLocation> locations, StagingType stagingType)
        {
            var media = locations.ToArray();
            var mediaDto = new EntryMediaDto
            {
                RecordId = recordId.ToString(),
                Media = media.OrEmpty().Distinct(x => x.Uri, StringComparer.OrdinalIgnoreCase).Select(CreateMediaDto).ToArray()
            };

            var extendedMediaDto = MediaExtender(mediaDto, media);
            // The key "m_" plus the record id, e.g. "m_42", keeps media documents distinct per
            // category and apart from the fixed "store" and "categories" keys.
            return new StagingDocument(
                                    "m_" + recordId,
                                    _serializer.Serialize(extendedMediaDto),
                                    stagingType,
                                    context.StoreId,
                                    context.Group,
                                    context.CurrentSet
                                );
        }

        private static MediaDto CreateMediaDto(MediaLocation media)
        {
            return new MediaDto
            {
                AltText = media.AltText,
                Url = Uri.UnescapeDataString(media.Uri)
            };
        }

        /// <summary>
        /// Record id 0 is read as "no parent" and yields null; any other value is returned as its
        /// decimal string.
        /// </summary>
        private string ParseParentCategory(long parentCategory)
        {
            if (parentCategory.Equals(0L))
                return null;

            return parentCategory.ToString();
        }

        /// <summary>
        /// With no translations the sequence is empty and no Name property is added; otherwise all
        /// translations fold into one MultilingualText property, each text stored under its own
        /// language.
        /// </summary>
        private static IEnumerable<PropertyDto> CreatePropertyForName(IReadOnlyCollection<TextValueTranslation> nameTranslations)
        {
            if (nameTranslations.Count < 1)
            {
                yield break;
            }

            var value = new LocalizedValue();

            foreach (var nameTranslation in nameTranslations)
            {
                value.Add(nameTranslation.Text, nameTranslation.Language);
            }

            yield return new PropertyDto
            {
                KeyName = "Name",
                PropertyType = PropertyType.MultilingualText,
                Value = value
            };
        }

        /// <summary>
        /// The value is stored under the default language only, and type and value come from the
        /// same first non-null field.
        /// </summary>
        private PropertyDto CreatePropertyDto(CommerceProperty property)
        {
            var value = new LocalizedValue();
            value.Add(ParsePropertyValue(property.Value), _defaultLanguage);

            return new PropertyDto
            {
                KeyName = property.Key,
                Value = value,
                PropertyType = ParsePropertyType(property.Value)
            };
        }

        private PropertyDto CreatePropertyDto(AttributeCategory property)
        {
            var value = new LocalizedValue();
            value.Add(ParsePropertyValue(property.Value), _defaultLanguage);

            return new PropertyDto
            {
                KeyName = property.KeyName,
                Value = value,
                PropertyType = ParsePropertyType(property.Value)
            };
        }

        /// <summary>
        /// Fields are checked in a fixed order and the first non-null one wins; ParsePropertyValue
        /// uses the same order, so a value with both BooleanValue and StringValue set is typed Bool
        /// and carries the boolean.
        /// </summary>
        private static PropertyType ParsePropertyType(CommercePropertyValue value)
        {
            if (value.BooleanValue != null)
                return PropertyType.Bool;
            if (value.ByteValue != null)
                return PropertyType.Byte;
            if (value.DateTimeOffsetValue != null)
                return PropertyType.DateTime;
            if (value.DecimalValue != null)
                return PropertyType.Decimal;
            if (value.IntegerValue != null)
                return PropertyType.Int;
            if (value.LongValue != null)
                return PropertyType.Long;
            // Strings are typed MultilingualText even though CreatePropertyDto fills them for the
            // default language only.
            if (value.StringValue != null)
                return PropertyType.MultilingualText;

            return PropertyType.Undefined;
        }

        private static object ParsePropertyValue(CommercePropertyValue value)
        {
            if (value.BooleanValue != null)
                return value.BooleanValue;
            if (value.ByteValue != null)
                return value.ByteValue;
            if (value.DateTimeOffsetValue != null)
                return value.DateTimeOffsetValue;
            if (value.DecimalValue != null)
                return value.DecimalValue;
            if (value.IntegerValue != null)
                return value.IntegerValue;
            if (value.LongValue != null)
                return value.LongValue;
            if (value.StringValue != null)
                return value.StringValue;

            // When every field is null the whole CommercePropertyValue object is returned,
            // matching the Undefined type chosen by ParsePropertyType.
            return value;
        }

        /// <summary>
        /// The base store DTO carries only the store id, with a null name and an empty property
        /// collection; store extenders add any further content.
        /// </summary>
        private static StoreDto CreateStoreDto(string storeId)
        {
            return new StoreDto
            {
                Name = null,
                RecordId = storeId,
                Properties = new System.Collections.ObjectModel.Collection<IPropertyDto>()
            };
        }
    }
}
