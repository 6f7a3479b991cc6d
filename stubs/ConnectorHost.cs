// Stand-in for the connector framework's host: builds the StructureMap container with the framework's own services
// (configuration, serializer, staging repository, store id, default language, staging settings), lets the module
// register itself through its IProjectDependencyRegistration, then the site's own registrations, and executes
// import steps by type. Not the framework's own code.
using System;
using System.Configuration;
using Prinerio.Storefront.Connector.Bootstrapper;
using Prinerio.Storefront.Connector.Common;
using Prinerio.Storefront.Connector.Common.Settings;
using Prinerio.Storefront.Connector.Common.Staging;
using Prinerio.Storefront.Connector.Diagnostics;
using Prinerio.Storefront.Connector.Settings;
using StructureMap;

namespace Prinerio.Storefront.Connector
{
    public class ConnectorHost
    {
        private readonly StorefrontConfigurationSection _storefront;

        public ConnectorHost(string configurationFile, IProjectDependencyRegistration registration, Action<ConfigurationExpression> siteRegistration = null)
        {
            var configuration = ConfigurationManager.OpenMappedExeConfiguration(
                new ExeConfigurationFileMap { ExeConfigFilename = configurationFile }, ConfigurationUserLevel.None);
            _storefront = new StorefrontConfigurationManager<StorefrontConfigurationSection>(configuration).Section;

            Container = new Container(c =>
            {
                c.For<System.Configuration.Configuration>().Use(configuration);
                c.For<ISerializer>().Use<JsonNetSerializer>();
                c.For<IStagingRepository>().Use(StagingRepository);
                c.For<IChannelConfiguration>().Use(_storefront);
                c.For<ILanguageInformation>().Use(_storefront);
                c.For<IDatabaseStagingSettings>().Use<DatabaseStagingSettings>();
                registration.RegisterDependenciesInGlobalContainer(c);
                registration.RegisterDependenciesInModuleContainer(new RegistrationContext(c));
                siteRegistration?.Invoke(c);
            });
        }

        public IContainer Container { get; }

        public InMemoryStagingRepository StagingRepository { get; } = new InMemoryStagingRepository();

        public ImportContext CreateImportContext() => new ImportContext { StoreId = _storefront.StoreId, Group = "staging", CurrentSet = 1 };

        public void Execute<TStep>() where TStep : IImportStep
        {
            var step = Container.GetInstance<TStep>();
            step.StepName = typeof(TStep).Name;
            step.Execute(CreateImportContext(), new RuntimeProfilingItem());
        }
    }
}
