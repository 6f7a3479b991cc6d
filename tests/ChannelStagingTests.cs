/*
 * Runs channel staging against the sample Retail Server and checks the store, category tree and
 * category media documents it saves, and that the channel ends Published. The theories check two
 * things. A channel that is already Published stays so, while a Failed one makes the step throw. A
 * failure reading categories is rethrown with nothing staged, and it fails the channel only when
 * Run's last argument asks for it.
 */
using System;
using System.Linq;
using Microsoft.Dynamics.Commerce.RetailProxy;
using Newtonsoft.Json.Linq;
using Prinerio.Storefront.Connector.Common.Staging;
using Prinerio.Storefront.Connector.D365v10CU35.Configuration;
using Prinerio.Storefront.Connector.D365v10CU35.Staging;
using Prinerio.Storefront.Connector.Diagnostics;
using Xunit;

namespace Prinerio.Storefront.Connector.D365v10CU35.Tests
{
    public class ChannelStagingTests
    {
        [Fact]
        public void ChannelStagingSavesStoreCategoriesAndMediaThenPublishes()
        {
            var (host, server) = TestHost.Create();

            host.Execute<ChannelStagingStep>();

            var documents = host.StagingRepository.Documents;
            // Media documents are named m_ plus the category record id, and there is one for each
            // of 10, 11 and 12.
            Assert.Equal(
                new[] { (StagingType.Store, "store"), (StagingType.Categories, "categories"), (StagingType.CategoryMedia, "m_10"), (StagingType.CategoryMedia, "m_11"), (StagingType.CategoryMedia, "m_12") },
                documents.Select(x => (x.Type, x.Id)));
            var categories = JObject.Parse(documents[1].Content)["Categories"];
            Assert.Equal(new[] { "10", "11", "12" }, categories.Select(x => (string)x["RecordId"]));
            // Category 10 is the root, and categories 11 and 12 sit under it.
            Assert.Equal(new[] { null, "10", "10" }, categories.Select(x => (string)x["ParentCategory"]));
            var shirtProperties = categories[1]["Properties"];
            // Property values keep their types: the localized Name is text under each language,
            // Featured is a JSON boolean, and the root's first property is a number.
            Assert.Equal(new[] { "Name", "Material", "Featured" }, shirtProperties.Select(x => (string)x["KeyName"]));
            Assert.Equal("Hemden", (string)shirtProperties[0]["Value"]["de-de"]);
            Assert.True((bool)shirtProperties[2]["Value"]["en-us"]);
            Assert.Equal(1, (int)categories[0]["Properties"][0]["Value"]["en-us"]);
            var shirtMedia = JObject.Parse(documents[3].Content)["Media"];
            Assert.Equal(new[] { "Categories/Shirts.png" }, shirtMedia.Select(x => (string)x["Url"]));
            Assert.Equal("Categories/Apparel Banner.png", (string)JObject.Parse(documents[2].Content)["Media"][0]["Url"]);
            Assert.Equal((int)OnlineChannelPublishStatusType.Published, server.Channels["128"].PublishStatus);
        }

        /// <summary>
        /// In both cases the status is left as it was, and only the Failed case throws.
        /// </summary>
        [Theory]
        [InlineData(OnlineChannelPublishStatusType.Published, false)]
        [InlineData(OnlineChannelPublishStatusType.Failed, true)]
        public void PublishingKeepsAPublishedChannelAndRefusesAFailedOne(OnlineChannelPublishStatusType status, bool throws)
        {
            var (host, server) = TestHost.Create();
            server.Channels["128"].PublishStatus = (int)status;

            var exception = Record.Exception(() => host.Execute<ChannelStagingStep>());

            Assert.Equal(throws, exception != null);
            Assert.Equal((int)status, server.Channels["128"].PublishStatus);
        }

        [Theory]
        [InlineData(true, OnlineChannelPublishStatusType.Failed)]
        [InlineData(false, OnlineChannelPublishStatusType.InProgress)]
        public void AFailureReadingCategoriesFailsTheChannelWhenAskedAndRethrows(bool failChannelOnError, OnlineChannelPublishStatusType expected)
        {
            // Replaces the module's ICustomPublisher with one whose category reading always
            // throws.
            var (host, server) = TestHost.Create(c => c.For<ICustomPublisher>().Use<CategoriesUnavailablePublisher>());

            Assert.Throws<InvalidOperationException>(() => host.Container.GetInstance<IChannelStaging>().Run(host.CreateImportContext(), new RuntimeProfilingItem(), failChannelOnError));

            Assert.Equal((int)expected, server.Channels["128"].PublishStatus);
            // The Failed status carries the exception message. With false, the channel is left
            // InProgress without that message. In both cases no document is saved, not even the
            // store.
            Assert.Equal(failChannelOnError, server.Channels["128"].StatusMessage?.Contains("Categories are unavailable") == true);
            Assert.Empty(host.StagingRepository.Documents);
        }

        private class CategoriesUnavailablePublisher : CustomPublisher
        {
            public CategoriesUnavailablePublisher(IManagerFactory managerFactory, IRetailServerConfiguration retailServerConfiguration)
                : base(managerFactory, retailServerConfiguration)
            {
            }

            /// <summary>
            /// Only the category call is overridden, and everything else comes from the base
            /// publisher.
            /// </summary>
            protected override PagedResult<Category> GetCategoriesInternal(string storeId, long channelId, QueryResultSettings getCategoriesCriteria) =>
                throw new InvalidOperationException("Categories are unavailable");
        }
    }
}
