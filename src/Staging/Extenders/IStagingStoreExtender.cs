/*
 * Lets staging adjust a store DTO.
 */
namespace Prinerio.Storefront.Connector.D365v10CU35.Staging.Extenders
{
    using Prinerio.Storefront.Connector.Common.Catalog;

    public interface IStagingStoreExtender
    {
        /// <summary>
        /// Takes no retail proxy data, only the DTO.
        /// </summary>
        IStoreDto Extend(IStoreDto storeDto);
    }
}
