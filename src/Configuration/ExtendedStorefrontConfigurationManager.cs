/*
 * Gives access to the retail server settings held in the configuration section that the base
 * manager reads. The first non-null result is cached for later calls.
 */
using System.Configuration;
using Prinerio.Storefront.Connector.Common;
using Prinerio.Storefront.Connector.Settings;

namespace Prinerio.Storefront.Connector.D365v10CU35.Configuration
{
    public class ExtendedStorefrontConfigurationManager : StorefrontConfigurationManager<IExtendedStorefrontConfiguration>
    {
        private IRetailServerConfiguration _retailServerConfiguration;

        public ExtendedStorefrontConfigurationManager(System.Configuration.Configuration configuration) : base(configuration)
        {
        }

        public IRetailServerConfiguration GetRetailServerConfiguration()
        {
            // Nothing is cached while the section returns null, so each call reads Section again
            // until a value comes back.
            return _retailServerConfiguration ?? (_retailServerConfiguration = Section.RetailServerConfiguration);
        }
    }
}
