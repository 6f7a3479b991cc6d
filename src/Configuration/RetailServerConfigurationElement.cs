/*
 * Maps the attributes of the retailServer configuration element onto the retail server settings
 * interface. It holds four string settings for the connection and credentials, and three integer
 * page sizes that the publisher uses as paging step sizes.
 */
using System.Configuration;
using Prinerio.Storefront.Connector.Common.Settings;

namespace Prinerio.Storefront.Connector.D365v10CU35.Configuration
{
    public class RetailServerConfigurationElement : StorefrontCommonConfigurationElement, IRetailServerConfiguration
    {
        private const string RetailServerUriFieldName = "retailServerUri";
        private const string AuthorityFieldName = "authority";
        private const string ClientIdFieldName = "clientId";
        private const string ClientSecretFieldName = "clientSecret";
        private const string ProductListingPageSizeFieldName = "productListingPageSize";
        private const string CategoriesPageSizeFieldName = "categoriesPageSize";
        private const string DeletedListingsPageSizeFieldName = "deletedListingsPageSize";

        [ConfigurationProperty(RetailServerUriFieldName)]
        public string RetailServerUri => this[RetailServerUriFieldName] as string;

        [ConfigurationProperty(AuthorityFieldName)]
        public string Authority => this[AuthorityFieldName] as string;

        [ConfigurationProperty(ClientIdFieldName)]
        public string ClientId => this[ClientIdFieldName] as string;

        [ConfigurationProperty(ClientSecretFieldName)]
        public string ClientSecret => this[ClientSecretFieldName] as string;

        [ConfigurationProperty(ProductListingPageSizeFieldName)]
        public int ProductListingPageSize => (int)this[ProductListingPageSizeFieldName];

        [ConfigurationProperty(CategoriesPageSizeFieldName)]
        public int CategoriesPageSize => (int)this[CategoriesPageSizeFieldName];

        [ConfigurationProperty(DeletedListingsPageSizeFieldName)]
        public int DeletedListingsPageSize => (int)this[DeletedListingsPageSizeFieldName];
    }
}
