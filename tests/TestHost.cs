/*
 * Builds a connector host from App.config in the output folder, with the module's registration and
 * an optional site registration. It then starts sign-in at the configured authority, hosts
 * retail-server.json at the configured Retail Server URI, and returns the host and server
 * together, taking the same steps Program takes.
 */
using System;
using System.IO;
using Prinerio.Storefront.Connector;
using Prinerio.Storefront.Connector.D365v10CU35;
using Prinerio.Storefront.Connector.D365v10CU35.Configuration;
using Prinerio.Storefront.Stubs;
using StructureMap;
using Xunit;

// Every test hosts the sample channel at the one configured Retail Server URL.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Prinerio.Storefront.Connector.D365v10CU35.Tests
{
    internal static class TestHost
    {
        public static (ConnectorHost Host, RetailServer Server) Create(Action<ConfigurationExpression> siteRegistration = null)
        {
            var host = new ConnectorHost(Path.Combine(AppContext.BaseDirectory, "App.config"), new ProjectDependencyRegistration(), siteRegistration);
            var retailServerConfiguration = host.Container.GetInstance<IRetailServerConfiguration>();
            SignInService.Start(retailServerConfiguration.Authority);
            return (host, RetailServer.Host(new Uri(retailServerConfiguration.RetailServerUri), Path.Combine(AppContext.BaseDirectory, "retail-server.json")));
        }
    }
}
