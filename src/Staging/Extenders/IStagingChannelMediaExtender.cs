/*
 * Lets staging adjust an entry media DTO using read-only channel media locations from the retail
 * proxy.
 */
namespace Prinerio.Storefront.Connector.D365v10CU35.Staging.Extenders
{
    using Prinerio.Storefront.Connector.Common.Catalog;
    using Microsoft.Dynamics.Commerce.RetailProxy;
    using System.Collections.Generic;

    public interface IStagingChannelMediaExtender
    {
        /// <summary>
        /// The result replaces nothing by itself; it is returned.
        /// </summary>
        IEntryMediaDto Extend(IEntryMediaDto productDto, IReadOnlyCollection<MediaLocation> mediaLocations);
    }
}
