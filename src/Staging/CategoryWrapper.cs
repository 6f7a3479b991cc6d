/*
 * Pairs a retail Category with its attribute categories so both travel together through staging.
 */
using System.Collections.Generic;
using Microsoft.Dynamics.Commerce.RetailProxy;

namespace Prinerio.Storefront.Connector.D365v10CU35.Staging
{
    public class CategoryWrapper
    {
        public Category Category { get; set; }
        public List<AttributeCategory> AttributeCategories { get; set; }
    }
}
