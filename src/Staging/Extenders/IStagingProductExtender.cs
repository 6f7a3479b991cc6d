/*
 * Lets staging adjust a product DTO using the matching retail proxy Product.
 */
namespace Prinerio.Storefront.Connector.D365v10CU35.Staging.Extenders
{
    using Prinerio.Storefront.Connector.Common.Catalog;
    using Microsoft.Dynamics.Commerce.RetailProxy;

    public interface IStagingProductExtender
    {
        /// <summary>
        /// Returns an IProductDto, possibly another instance.
        /// </summary>
        IProductDto Extend(IProductDto productDto, Product product);
    }
}
