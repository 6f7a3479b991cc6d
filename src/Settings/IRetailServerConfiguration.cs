/*
 * Retail server connection and credential settings, plus the page sizes the publisher uses for
 * categories, product listings and deleted listings.
 */
namespace Prinerio.Storefront.Connector.D365v10CU35.Configuration
{
    public interface IRetailServerConfiguration
    {
        string RetailServerUri { get; }
        string Authority { get; }
        string ClientId { get; }
        string ClientSecret { get; }
        int ProductListingPageSize { get; }
        int CategoriesPageSize { get; }
        int DeletedListingsPageSize { get; }
    }
}
