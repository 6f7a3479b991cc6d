/*
 * Lets staging adjust a product kit DTO using the retail proxy Product.
 */
namespace Prinerio.Storefront.Connector.D365v10CU35.Staging.Extenders
{
    using Prinerio.Storefront.Connector.Common.Catalog;
    using Microsoft.Dynamics.Commerce.RetailProxy;

    public interface IStagingProductKitExtender
    {
        /// <summary>
        /// Returns an IProductKitDto, possibly another instance.
        /// </summary>
        IProductKitDto Extend(IProductKitDto productDto, Product product);
    }
}
