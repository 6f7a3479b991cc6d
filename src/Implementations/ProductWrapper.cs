/*
 * Carries one product read from the retail server together with the channel and catalog record ids
 * it was read under.
 */
using System.Runtime.CompilerServices;
using Prinerio.Storefront.Connector.D365v10CU35.Staging.Extensions;
using Microsoft.Dynamics.Commerce.RetailProxy;

namespace Prinerio.Storefront.Connector.D365v10CU35.Staging
{
    public class ProductWrapper
    {
        public Product Product { get; set; }
        public long CatalogId { get; set; }
        public long ChannelId { get; set; }
    }
}
