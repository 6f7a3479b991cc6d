/*
 * Lets staging adjust a category tree DTO using retail proxy categories and their attribute
 * categories.
 */
namespace Prinerio.Storefront.Connector.D365v10CU35.Staging.Extenders
{
    using System.Collections.Generic;
    using Prinerio.Storefront.Connector.Common.Catalog;
    using Microsoft.Dynamics.Commerce.RetailProxy;

    public interface IStagingCategoryTreeExtender
    {
        /// <summary>
        /// Attribute categories come grouped under long keys; the category collection is read-only.
        /// </summary>
        ICategoryTreeDto Extend(ICategoryTreeDto categoryTreeDto, IReadOnlyCollection<Category> categories, IDictionary<long, IEnumerable<AttributeCategory>> attributesByCategory);
    }
}
