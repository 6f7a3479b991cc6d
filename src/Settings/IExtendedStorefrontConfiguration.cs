/*
 * Extends the storefront configuration contract with access to the retail server settings.
 */
using Prinerio.Storefront.Connector.Settings;

namespace Prinerio.Storefront.Connector.D365v10CU35.Configuration
{
    public interface IExtendedStorefrontConfiguration : IStorefrontConfiguration
    {
        IRetailServerConfiguration RetailServerConfiguration { get; }
    }
}
