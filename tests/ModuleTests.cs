using System.Collections.Generic;
using System.Linq;
using Microsoft.Dynamics.Commerce.RetailProxy;
using Newtonsoft.Json;
using Prinerio.Storefront.Connector.Catalog;
using Prinerio.Storefront.Connector.Common.Staging;
using Prinerio.Storefront.Connector.D365v10CU35.Configuration;
using Prinerio.Storefront.Connector.D365v10CU35.Staging;
using Prinerio.Storefront.Stubs;
using Xunit;

namespace Prinerio.Storefront.Connector.D365v10CU35.Tests
{
    public class ModuleTests
    {
        [Fact]
        public void RegistrationReadsRetailServerSettingsAndWiresTheModule()
        {
            var (host, _) = TestHost.Create();

            var retailServer = host.Container.GetInstance<IRetailServerConfiguration>();
            Assert.Equal(
                ("https://localhost/Commerce", "https://localhost:44321/adfs", "prinerio-connector", "sample-secret", 2, 2, 2),
                (retailServer.RetailServerUri, retailServer.Authority, retailServer.ClientId, retailServer.ClientSecret,
                    retailServer.ProductListingPageSize, retailServer.CategoriesPageSize, retailServer.DeletedListingsPageSize));
            Assert.IsType<CatalogStaging>(host.Container.GetInstance<ICatalogStaging>());
            Assert.IsType<ChannelStaging>(host.Container.GetInstance<IChannelStaging>());
            Assert.IsType<ProductListingRepository>(host.Container.GetInstance<IProductListingRepository>());
        }

        [Fact]
        public void ManagerFactorySignsInAndFollowsTheStore()
        {
            var (host, server) = TestHost.Create();
            var otherChannel = new RetailChannel { Configuration = { RecordId = 2 } };
            otherChannel.Configuration.Languages.Add(new ChannelLanguage { LanguageId = "fr-fr" });
            server.Channels.Add("129", otherChannel);
            var customPublisher = host.Container.GetInstance<ICustomPublisher>();

            Assert.Equal(new[] { "en-us", "de-de" }, customPublisher.GetLanguages("128"));
            Assert.Equal(new[] { "fr-fr" }, customPublisher.GetLanguages("129"));
        }
    }
}
