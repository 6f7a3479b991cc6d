/*
 * Checks three things: that the module's registration reads the Retail Server settings from
 * App.config and binds its staging and listing interfaces to the module's classes, that the custom
 * publisher answers for whichever store id it is given, and that listing status updates reach the
 * Retail Server in the order they are made.
 */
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
            // All three page sizes are 2, which is fewer than the sample's three categories.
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
            // Adds a second channel under store id 129 with one language. The publisher's answers
            // for 128 and 129 must differ, so each call has to look up the store it is given.
            server.Channels.Add("129", otherChannel);
            var customPublisher = host.Container.GetInstance<ICustomPublisher>();

            Assert.Equal(new[] { "en-us", "de-de" }, customPublisher.GetLanguages("128"));
            Assert.Equal(new[] { "fr-fr" }, customPublisher.GetLanguages("129"));
        }

        [Fact]
        public void ListingStatusesReachTheRetailServer()
        {
            var (host, server) = TestHost.Create();
            host.Execute<CatalogStagingStep>();
            // Uses p_101's German listing string as the catalog step produced it.
            var product = host.StagingRepository.Documents.Single(x => x.Id == "p_101");
            var listing = JsonConvert.DeserializeAnonymousType(product.Content, new { SerializedListings = new Dictionary<string, string>() }).SerializedListings["de-de"];
            var productListingRepository = host.Container.GetInstance<IProductListingRepository>();

            productListingRepository.MarkListingsAsInProgress(listing);
            productListingRepository.MarkListingsAsFailed("Image missing", listing);
            productListingRepository.MarkListingsAsSuccess(listing);

            // The filter leaves out the Delete status for product 99 that the step itself sends.
            // The three calls give statuses 2, 4 and 3 in call order, and only the failed one
            // carries a message.
            var statuses = server.ListingStatuses.Where(x => x.ProductId == 101).ToArray();
            Assert.Equal(new[] { 2, 4, 3 }, statuses.Select(x => x.PublishStatusValue));
            Assert.Equal(new[] { null, "Image missing", null }, statuses.Select(x => x.StatusMessage));
            Assert.All(statuses, x => Assert.Equal(("de-de", 7L, (int)PublishingAction.Upsert), (x.LanguageId, x.CatalogId, x.AppliedActionValue)));
        }
    }
}
