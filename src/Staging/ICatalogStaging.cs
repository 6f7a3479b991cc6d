/*
 * Runs catalog staging for an import context, reporting timing through a profiling item.
 */
namespace Prinerio.Storefront.Connector.D365v10CU35.Staging
{
    using Diagnostics;

    public interface ICatalogStaging
    {
        /// <summary>
        /// endReadChangedProducts is true when omitted.
        /// </summary>
        void Run(ImportContext context, IRuntimeProfilingItem profilingItem, bool endReadChangedProducts = true);
    }
}
