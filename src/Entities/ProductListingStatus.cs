/*
 * Three listing outcome states with fixed numeric values 0, 1 and 2.
 */
namespace Prinerio.Storefront.Connector.D365v10CU35
{
    public enum ProductListingStatus
    {
        Successful = 0,
        Failed = 1,
        InProgress = 2
    }
}
