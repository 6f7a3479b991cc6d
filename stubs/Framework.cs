// Stand-in for the Prinerio Storefront connector framework (the host that loads the module): the types that
// the module uses, in plain working versions. Not the framework's own code.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using Newtonsoft.Json;
using StructureMap;

namespace Prinerio.Storefront.Connector
{
    public class ImportContext
    {
        public string StoreId { get; set; }
        public string Group { get; set; }
        public int CurrentSet { get; set; }
    }

    public interface IImportStep
    {
        string StepName { get; set; }
        void Execute(ImportContext context, Diagnostics.IRuntimeProfilingItem profilingItem);
    }
}

namespace Prinerio.Storefront.Connector.Diagnostics
{
    public interface IRuntimeProfilingItem
    {
        IRuntimeProfilingItem CreateSubItem(string name, long total = 0);
        void Monitor(Action action);
        T Monitor<T>(Func<T> func);
    }

    public class RuntimeProfilingItem : IRuntimeProfilingItem
    {
        public IRuntimeProfilingItem CreateSubItem(string name, long total = 0) => new RuntimeProfilingItem();
        public void Monitor(Action action) => action();
        public T Monitor<T>(Func<T> func) => func();
    }
}

namespace Prinerio.Storefront.Connector.Bootstrapper
{
    public interface IProjectDependencyRegistration
    {
        void RegisterDependenciesInGlobalContainer(ConfigurationExpression configuration);
        void RegisterDependenciesInModuleContainer(RegistrationContext context);
    }

    public class RegistrationContext
    {
        public RegistrationContext(ConfigurationExpression configurationExpression)
        {
            ConfigurationExpression = configurationExpression;
        }

        public ConfigurationExpression ConfigurationExpression { get; }
    }
}

namespace Prinerio.Storefront.Connector.Common
{
    public interface ISerializer
    {
        string Serialize(object value);
        T Deserialize<T>(string value);
    }

    public class JsonNetSerializer : ISerializer
    {
        public string Serialize(object value) => JsonConvert.SerializeObject(value);
        public T Deserialize<T>(string value) => JsonConvert.DeserializeObject<T>(value);
    }

    public interface IConnectionFactory
    {
    }

    public class SqlConnectionFactory : IConnectionFactory
    {
    }
}

namespace Prinerio.Storefront.Connector.Common.Staging
{
    public enum StagingType
    {
        Store,
        Categories,
        CategoryMedia,
        Product,
        ProductKit,
        ProductImage,
        ProductKitImage,
        ProductVariantImage,
        ProductDeletion
    }

    public class StagingDocument
    {
        public StagingDocument(string id, string content, StagingType type, string storeId, string group, int currentSet)
        {
            Id = id;
            Content = content;
            Type = type;
            StoreId = storeId;
            Group = group;
            CurrentSet = currentSet;
        }

        public string Id { get; }
        public string Content { get; }
        public StagingType Type { get; }
        public string StoreId { get; }
        public string Group { get; }
        public int CurrentSet { get; }
    }

    public interface IStagingRepository
    {
        void Save(StagingDocument document);
        void Save(IEnumerable<StagingDocument> documents);
    }

    public class InMemoryStagingRepository : IStagingRepository
    {
        public List<StagingDocument> Documents { get; } = new List<StagingDocument>();
        public void Save(StagingDocument document) => Documents.Add(document);
        public void Save(IEnumerable<StagingDocument> documents) => Documents.AddRange(documents);
    }
}

namespace Prinerio.Storefront.Connector.Common.Settings
{
    public interface IDatabaseStagingSettings
    {
    }

    public class DatabaseStagingSettings : IDatabaseStagingSettings
    {
    }

    public class StorefrontCommonConfigurationElement : ConfigurationElement
    {
    }
}

namespace Prinerio.Storefront.Connector.Settings
{
    public interface IStorefrontConfiguration
    {
    }

    public interface IChannelConfiguration
    {
        string StoreId { get; }
    }

    public interface ILanguageInformation
    {
        string DefaultLanguage { get; }
    }

    // The store and its default language come from the storefront section's storeId and defaultLanguage.
    public class StorefrontConfigurationSection : ConfigurationSection, IStorefrontConfiguration, IChannelConfiguration, ILanguageInformation
    {
        [ConfigurationProperty("storeId")]
        public string StoreId => this["storeId"] as string;

        [ConfigurationProperty("defaultLanguage")]
        public string DefaultLanguage => this["defaultLanguage"] as string;
    }

    public class StorefrontConfigurationManager<T> where T : class
    {
        public const string SectionName = "storefront";

        public StorefrontConfigurationManager(System.Configuration.Configuration configuration)
        {
            Section = configuration.GetSection(SectionName) as T
                ?? throw new ConfigurationErrorsException($"The configuration has no {SectionName} section of type {typeof(T).Name}.");
        }

        public T Section { get; }
    }
}

namespace Prinerio.Storefront.Connector.Catalog
{
    public interface IProductListingRepository
    {
        void StorePublishedIds(string catalogId, string language, IEnumerable<string> products);
        void MarkListingsAsInProgress(params string[] serializedListings);
        void MarkListingsAsFailed(string errorMessage, params string[] serializedListings);
        void MarkListingsAsSuccess(params string[] serializedListings);
    }
}

namespace Prinerio.Storefront.Connector.Extensions
{
    public static class EnumerableExtensions
    {
        public static IEnumerable<T[]> ToChunks<T>(this IEnumerable<T> source, int size) => source.Chunk(size);

        public static IEnumerable<T> OrEmpty<T>(this IEnumerable<T> source) => source ?? Enumerable.Empty<T>();

        public static IEnumerable<T> Distinct<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector, IEqualityComparer<TKey> comparer) => source.DistinctBy(keySelector, comparer);
    }
}
