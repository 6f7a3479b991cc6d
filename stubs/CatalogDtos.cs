// Stand-in for the connector framework's staging documents (the DTOs that the storefront imports) and its
// localized value: plain classes with the members that the module uses. Not the framework's own code.
using System.Collections.Generic;
using Prinerio.Storefront.Connector.Entities;

namespace Prinerio.Storefront.Connector.Entities
{
    // Values by language.
    public class LocalizedValue : Dictionary<string, object>
    {
        public void Add(object value, string language) => this[language] = value;
    }
}

namespace Prinerio.Storefront.Connector.Common.Catalog
{
    // Numbered as the Retail Server's property type values, which CatalogStaging parses by number.
    public enum PropertyType
    {
        Undefined = 0,
        DateTime = 1,
        Decimal = 2,
        Int = 3,
        Long = 4,
        MultilingualText = 5,
        Bool = 6,
        Byte = 7
    }

    public interface IPropertyDto
    {
        string KeyName { get; }
        LocalizedValue Value { get; }
    }

    public class PropertyDto : IPropertyDto
    {
        public string KeyName { get; set; }
        public PropertyType PropertyType { get; set; }
        public LocalizedValue Value { get; set; } = new LocalizedValue();

        public static PropertyDto CreateProperty(string language, string keyName, string value)
        {
            var propertyDto = new PropertyDto { KeyName = keyName, PropertyType = PropertyType.MultilingualText };
            propertyDto.Value.Add(value, language);
            return propertyDto;
        }
    }

    public interface IStoreDto
    {
    }

    public class StoreDto : IStoreDto
    {
        public string Name { get; set; }
        public string RecordId { get; set; }
        public ICollection<IPropertyDto> Properties { get; set; }
    }

    public interface ICategoryTreeDto
    {
    }

    public class CategoryTreeDto : ICategoryTreeDto
    {
        public CategoryTreeDto(CategoryNodeDto[] categories)
        {
            Categories = categories;
        }

        public CategoryNodeDto[] Categories { get; }
    }

    public class CategoryNodeDto
    {
        public string Name { get; set; }
        public string ParentCategory { get; set; }
        public string RecordId { get; set; }
        public ICollection<IPropertyDto> Properties { get; set; }
    }

    public interface IEntryMediaDto
    {
    }

    public class EntryMediaDto : IEntryMediaDto
    {
        public string RecordId { get; set; }
        public MediaDto[] Media { get; set; }
    }

    public class MediaDto
    {
        public string AltText { get; set; }
        public string Url { get; set; }
    }

    public interface IRelationDto
    {
    }

    public class RelationDto : IRelationDto
    {
        public string RelationName { get; set; }
        public string RelatedProductRecordId { get; set; }
    }

    public class VariationDto
    {
        public string RecordId { get; set; }
        public string ProductNumber { get; set; }
        public ICollection<IPropertyDto> Properties { get; set; }
    }

    public interface IProductDto
    {
    }

    public class ProductDto : IProductDto
    {
        public string RecordId { get; set; }
        public string ProductName { get; set; }
        public string CategoryId { get; set; }
        public ICollection<string> Categories { get; set; }
        public ICollection<VariationDto> Variations { get; set; }
        public ICollection<IPropertyDto> Properties { get; set; }
        public ICollection<IRelationDto> Relations { get; set; }
        public IDictionary<string, string> SerializedListings { get; set; }
        public string CatalogId { get; set; }
    }

    public interface IProductKitDto
    {
    }

    public class ProductKitGroup
    {
        public string GroupName { get; set; }
        public List<string> RecordIds { get; set; }
    }

    public class ProductKitDto : IProductKitDto
    {
        public string RecordId { get; set; }
        public string ProductKitName { get; set; }
        public string CategoryId { get; set; }
        public ICollection<string> Categories { get; set; }
        public List<ProductKitGroup> ProductKitGroups { get; set; }
        public ICollection<IPropertyDto> Properties { get; set; }
        public ICollection<IRelationDto> Relations { get; set; }
        public IDictionary<long, IEnumerable<long>> ProductKitToVariationMap { get; set; }
        public string CatalogId { get; set; }
    }

    public class ProductDeletionDto
    {
        public string RecordId { get; set; }
        public string CatalogId { get; set; }
        public string LanguageId { get; set; }
    }
}
