/*
 * Turns a kit product's composition information into a map from each kit variant id to the
 * distinct product ids of its components. It returns an empty dictionary when the composition, the
 * kit definition or the variant map is null, or when the map is empty.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Dynamics.Commerce.RetailProxy;

namespace Prinerio.Storefront.Connector.D365v10CU35.Staging.Extensions
{
    public static class ProductExtensions
    {
        public static IDictionary<long, IEnumerable<long>> ExtractVariantMap(this Product productKit)
        {
            var compositionInformation = productKit.CompositionInformation;
            if (compositionInformation?.KitDefinition?.KitVariantToComponentMap == null ||
                !compositionInformation.KitDefinition.KitVariantToComponentMap.Any())
            {
                return new Dictionary<long, IEnumerable<long>>();
            }

            // ToDictionary throws on a repeated KitVariantId. Each value is a lazy Select over the
            // component key list, evaluated only when read.
            return compositionInformation.KitDefinition.KitVariantToComponentMap
                .ToDictionary(k => k.KitVariantId, v => v.KitComponentKeyList.Select(x => x.DistinctProductId));
        }
    }
}
