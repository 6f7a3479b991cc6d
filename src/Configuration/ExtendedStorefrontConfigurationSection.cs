/*
 * Adds a retailServer child element to the storefront configuration section and exposes it through
 * the extended configuration interface. The element is cached after the first read that returns a
 * non-null value.
 */
using System.Configuration;
using Prinerio.Storefront.Connector.Common.Settings;
using Prinerio.Storefront.Connector.Settings;

namespace Prinerio.Storefront.Connector.D365v10CU35.Configuration
{
    public class ExtendedStorefrontConfigurationSection : StorefrontConfigurationSection, IExtendedStorefrontConfiguration
    {
        private const string RetailServerConfigurationFieldName = "retailServer";

        private IRetailServerConfiguration _retailServerConfiguration;

        [ConfigurationProperty(RetailServerConfigurationFieldName)]
        private RetailServerConfigurationElement RetailServerConfigurationElement => this[RetailServerConfigurationFieldName] as RetailServerConfigurationElement;

        public IRetailServerConfiguration RetailServerConfiguration
        {
            get
            {
                // Only a non-null element is kept, so a null result is looked up again on the next
                // access.
                if (_retailServerConfiguration != null)
                {
                    return _retailServerConfiguration;
                }

                _retailServerConfiguration = RetailServerConfigurationElement;

                return _retailServerConfiguration;
            }
        }
    }
}
