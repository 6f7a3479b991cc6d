// The start: the host's part of running the module. Starts the sign-in stand-in, hosts the sample channel data at
// the configured Retail Server URL, runs both staging steps through the host stand-in, marks the staged products'
// listings in progress and then published, and prints the staged documents and what the Retail Server ends with.
using System;
using System.IO;
using System.Linq;
using Microsoft.Dynamics.Commerce.RetailProxy;
using Newtonsoft.Json;
using Prinerio.Storefront.Connector;
using Prinerio.Storefront.Connector.Catalog;
using Prinerio.Storefront.Connector.Common.Staging;
using Prinerio.Storefront.Connector.D365v10CU35;
using Prinerio.Storefront.Connector.D365v10CU35.Configuration;
using Prinerio.Storefront.Connector.D365v10CU35.Staging;
using Prinerio.Storefront.Connector.Settings;
using Prinerio.Storefront.Stubs;

var host = new ConnectorHost(Path.Combine(AppContext.BaseDirectory, "App.config"), new ProjectDependencyRegistration());
var retailServerConfiguration = host.Container.GetInstance<IRetailServerConfiguration>();
SignInService.Start(retailServerConfiguration.Authority);
var retailServer = RetailServer.Host(new Uri(retailServerConfiguration.RetailServerUri), Path.Combine(AppContext.BaseDirectory, "retail-server.json"));

host.Execute<ChannelStagingStep>();
host.Execute<CatalogStagingStep>();

var listings = host.StagingRepository.Documents
    .Where(document => document.Type == StagingType.Product)
    .SelectMany(document => JsonConvert.DeserializeAnonymousType(document.Content, new { SerializedListings = new System.Collections.Generic.Dictionary<string, string>() }).SerializedListings.Values)
    .ToArray();
var productListingRepository = host.Container.GetInstance<IProductListingRepository>();
productListingRepository.MarkListingsAsInProgress(listings);
productListingRepository.MarkListingsAsSuccess(listings);

foreach (var document in host.StagingRepository.Documents)
{
    Console.WriteLine($"{document.Type} {document.Id}: {document.Content}");
}

var channel = retailServer.Channels[host.Container.GetInstance<IChannelConfiguration>().StoreId];
Console.WriteLine($"Channel status: {(OnlineChannelPublishStatusType)channel.PublishStatus}");
foreach (var status in retailServer.ListingStatuses)
{
    Console.WriteLine($"Listing {status.ChannelListingId} ({status.LanguageId}, {(PublishingAction)status.AppliedActionValue}): status {status.PublishStatusValue}");
}
