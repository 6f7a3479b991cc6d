/*
 * Runs channel staging for an import context, reporting timing through a profiling item.
 */
namespace Prinerio.Storefront.Connector.D365v10CU35.Staging
{
    using Diagnostics;
    using Common;

    public interface IChannelStaging
    {
        /// <summary>
        /// failChannelOnError is false when omitted.
        /// </summary>
        void Run(ImportContext context, IRuntimeProfilingItem profilingItem, bool failChannelOnError = false);
    }
}
