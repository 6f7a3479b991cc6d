/*
 * Registers the connector's services in a StructureMap container. The global registration adds
 * nothing. The module registration maps each service interface to its implementation, including
 * the listing repository and its publisher. Retail server configuration is produced by a factory
 * that asks the extended configuration manager for it.
 */
using Prinerio.Storefront.Connector.Bootstrapper;
using ProductListingRepository = Prinerio.Storefront.Connector.D365v10CU35.ProductListingRepository;
using StructureMap;
using Prinerio.Storefront.Connector.Common;
using Prinerio.Storefront.Connector.D365v10CU35.Configuration;
using Prinerio.Storefront.Connector.D365v10CU35.Staging;
using Prinerio.Storefront.Connector.Catalog;

namespace Prinerio.Storefront.Connector.D365v10CU35
{
    public class ProjectDependencyRegistration : IProjectDependencyRegistration
    {
        /// <summary>
        /// Left empty and virtual so that a derived registration can add global services.
        /// </summary>
        public virtual void RegisterDependenciesInGlobalContainer(ConfigurationExpression configuration)
        {
        }

        public virtual void RegisterDependenciesInModuleContainer(RegistrationContext context)
        {
            //Connection factory needed for retail server like publisher
            context.ConfigurationExpression.For<IConnectionFactory>().Use<SqlConnectionFactory>();

            // ProductListingRepository receives its ICustomPublisher through this mapping.
            context.ConfigurationExpression.For<ICustomPublisher>().Use<CustomPublisher>();
            context.ConfigurationExpression.For<IManagerFactory>().Use<CustomManagerFactory>();



            context.ConfigurationExpression.For<ICatalogStaging>().Use<CatalogStaging>();
            context.ConfigurationExpression.For<IChannelStaging>().Use<ChannelStaging>();

            //Common service for serializing listing status
            context.ConfigurationExpression.For<IProductListingRepository>().Use<ProductListingRepository>();
           
            //Information gathered from retailserver
            context.ConfigurationExpression.For<ExtendedStorefrontConfigurationManager>().Use<ExtendedStorefrontConfigurationManager>();
            // The lambda runs when IRetailServerConfiguration is requested, not at registration
            // time. It resolves the manager registered just above and returns whatever
            // GetRetailServerConfiguration yields.
            context.ConfigurationExpression.For<IRetailServerConfiguration>()
                            .Use<IRetailServerConfiguration>(c => c.GetInstance<ExtendedStorefrontConfigurationManager>().GetRetailServerConfiguration());


        }
    }
}
