/*
 * Wraps an ICatalogStaging as a named import step: Execute forwards the import context and
 * profiling item to Run and passes true as the third argument.
 */
using System;
using Prinerio.Storefront.Connector.Diagnostics;

namespace Prinerio.Storefront.Connector.D365v10CU35.Staging
{
    public class CatalogStagingStep : IImportStep
    {
        private readonly ICatalogStaging _catalogStaging;

        public CatalogStagingStep(ICatalogStaging catalogStaging)
        {
            _catalogStaging = catalogStaging ?? throw new ArgumentNullException(nameof(catalogStaging));
        }

        public string StepName { get; set; }

        public void Execute(ImportContext context, IRuntimeProfilingItem profilingItem)
        {
            _catalogStaging.Run(context, profilingItem, true);
        }
    }
}
