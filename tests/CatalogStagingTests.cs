/*
 * Runs the catalog staging step against the sample Retail Server and checks the documents it
 * stages, their content and the deletion status it sends back. Other tests expect an
 * InvalidDataException for a variant or a deleted listing without a product id, an open
 * changed-products session when Run isn't told to end it, and a product extender added by the site
 * registration to change the saved product.
 */
using System.IO;
using System.Linq;
using Microsoft.Dynamics.Commerce.RetailProxy;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Prinerio.Storefront.Connector.Common.Catalog;
using Prinerio.Storefront.Connector.Common.Staging;
using Prinerio.Storefront.Connector.D365v10CU35.Staging;
using Prinerio.Storefront.Connector.D365v10CU35.Staging.Extenders;
using Prinerio.Storefront.Connector.Diagnostics;
using Xunit;

namespace Prinerio.Storefront.Connector.D365v10CU35.Tests
{
    public class CatalogStagingTests
    {
        [Fact]
        public void CatalogStagingSavesProductsKitsMediaAndDeletions()
        {
            var (host, server) = TestHost.Create();

            host.Execute<CatalogStagingStep>();

            var documents = host.StagingRepository.Documents;
            // Ids are a prefix and a record id: p_ for a product, pk_ for a kit, pd_ for a
            // deletion and m_ for media, where m_1021 is variant 1021 of product 102. The products
            // come first, then their images, then the kit and its image, and the deletion comes
            // last.
            Assert.Equal(
                new[]
                {
                    (StagingType.Product, "p_101"), (StagingType.Product, "p_102"), (StagingType.ProductImage, "m_101"), (StagingType.ProductVariantImage, "m_1021"),
                    (StagingType.ProductKit, "pk_103"), (StagingType.ProductKitImage, "m_103"), (StagingType.ProductDeletion, "pd_99")
                },
                documents.Select(x => (x.Type, x.Id)));
            var shirt = JObject.Parse(documents[1].Content);
            Assert.Equal("11", (string)shirt["CategoryId"]);
            Assert.Equal("Hemd mit Knopfleiste", (string)shirt["Properties"][0]["Value"]["de-de"]);
            Assert.Equal(new[] { "Fit", "Color", "Size" }, shirt["Variations"][0]["Properties"].Select(x => (string)x["KeyName"]));
            Assert.Equal("Classic", (string)shirt["Variations"][1]["Properties"][2]["Value"]["en-us"]);
            // Each language's listings are one JSON string, so the string is parsed a second time.
            // For the shirt, the variants 1021 and 1022 come before their product 102.
            var listings = JsonConvert.DeserializeObject<ListingPublishStatus[]>((string)shirt["SerializedListings"]["de-de"]);
            Assert.Equal(new[] { 1021L, 1022L, 102L }, listings.Select(x => x.ProductId));
            Assert.All(listings, x => Assert.Equal(("de-de", 7L, 5637144592L), (x.LanguageId, x.CatalogId, x.ChannelId)));
            var kit = JObject.Parse(documents[4].Content);
            Assert.Equal(new[] { "1021", "1022" }, kit["ProductKitGroups"][1]["RecordIds"].Select(x => (string)x));
            // Json.NET writes the dictionary's long keys as property names, so kit variant 1031 is
            // read as "1031".
            Assert.Equal(new[] { 101L, 1021L }, kit["ProductKitToVariationMap"]["1031"].Select(x => (long)x));
            Assert.Equal("Products/Oxford Blue.png", (string)JObject.Parse(documents[3].Content)["Media"][0]["Url"]);
            var deletionDocument = JObject.Parse(documents[6].Content);
            Assert.Equal(("99", "7", "en-us"), ((string)deletionDocument["RecordId"], (string)deletionDocument["CatalogId"], (string)deletionDocument["LanguageId"]));
            // The step sends the server exactly one status, a Delete for product 99, and it leaves
            // no session open.
            var deletion = Assert.Single(server.ListingStatuses);
            Assert.Equal((99L, (int)PublishingAction.Delete), (deletion.ProductId, deletion.AppliedActionValue));
            Assert.Empty(server.Channels["128"].OpenSessions);
        }

        [Fact]
        public void ListingsWithoutIdsAreRefused()
        {
            var (host, server) = TestHost.Create();
            server.Channels["128"].Catalogs[0].Products[1].CompositionInformation.VariantInformation.Variants[1].DistinctProductVariantId = null;
            Assert.Throws<InvalidDataException>(() => host.Execute<CatalogStagingStep>());

            (host, server) = TestHost.Create();
            // With a fresh host and server, this case takes the product id away from the first
            // deleted listing.
            server.Channels["128"].Catalogs[0].DeletedListings[0].ProductId = null;
            Assert.Throws<InvalidDataException>(() => host.Execute<CatalogStagingStep>());
        }

        [Fact]
        public void TheChangedProductsSessionStaysOpenWhenNotEnded()
        {
            var (host, server) = TestHost.Create();

            // Run is called directly here, unlike in the step, with false as its last argument,
            // and the one session it opens must remain open.
            host.Container.GetInstance<ICatalogStaging>().Run(host.CreateImportContext(), new RuntimeProfilingItem(), false);

            Assert.Single(server.Channels["128"].OpenSessions);
        }

        [Fact]
        public void SiteExtendersChangeTheSavedProduct()
        {
            var (host, _) = TestHost.Create(c => c.For<IStagingProductExtender>().Add<OnSaleExtender>());

            host.Execute<CatalogStagingStep>();

            Assert.Equal("Canvas Tote (on sale)", (string)JObject.Parse(host.StagingRepository.Documents[0].Content)["ProductName"]);
        }

        private class OnSaleExtender : IStagingProductExtender
        {
            /// <summary>
            /// The cast reaches ProductName, which IProductDto lacks. If staging passed any other
            /// IProductDto type, the cast would throw an InvalidCastException.
            /// </summary>
            public IProductDto Extend(IProductDto productDto, Product product)
            {
                ((ProductDto)productDto).ProductName += " (on sale)";
                return productDto;
            }
        }
    }
}
