/*
 * Wraps an IChannelStaging as a named import step; Execute calls Run with the context and
 * profiling item and leaves the third argument at its default.
 */
using System;
using Prinerio.Storefront.Connector.Diagnostics;

namespace Prinerio.Storefront.Connector.D365v10CU35.Staging
{
    public class ChannelStagingStep : IImportStep
    {
        private readonly IChannelStaging _channelStaging;

        public ChannelStagingStep(IChannelStaging channelStaging)
        {
            _channelStaging = channelStaging ?? throw new ArgumentNullException(nameof(channelStaging));
        }

        public string StepName { get; set; }

        public void Execute(ImportContext context, IRuntimeProfilingItem profilingItem)
        {
            _channelStaging.Run(context, profilingItem);
        }
    }
}
