/*
 * Supplies an entity manager for a given store identifier.
 */
namespace Prinerio.Storefront.Connector.D365v10CU35.Staging
{
    using Microsoft.Dynamics.Commerce.RetailProxy;

    public interface IManagerFactory
    {
        /// <summary>
        /// T must implement IEntityManager.
        /// </summary>
        T GetManager<T>(string storeId) where T : IEntityManager;
    }
}
