/*
 * Hands out Retail Server entity managers for a store by caching one ManagerFactory built from a
 * client-credentials access token. The token and factory are rebuilt when a different store is
 * requested or when the cached token has less than ten minutes left. Initialize blocks on the
 * asynchronous token request, and the cached fields are unsynchronised instance state.
 */
using System;
using System.Threading.Tasks;
using Prinerio.Storefront.Connector.D365v10CU35.Configuration;
using Microsoft.Dynamics.Commerce.RetailProxy;
using Microsoft.Dynamics.Commerce.RetailProxy.Authentication;
using Microsoft.IdentityModel.Clients.ActiveDirectory;

namespace Prinerio.Storefront.Connector.D365v10CU35.Staging
{
    public class CustomManagerFactory : IManagerFactory
    {
        private readonly IRetailServerConfiguration _retailServerConfiguration;

        private ManagerFactory _managerFactory;

        private DateTimeOffset _expiresOn;
        private string _storeId;
        /// <summary>
        /// Example: a token expiring at 12:30 UTC checked at 12:21 UTC has 9 minutes left, so it
        /// counts as expired. Before the first Initialize, _expiresOn holds its default far-past
        /// value, so the first call always refreshes.
        /// </summary>
        private bool IsExpired => _expiresOn.Subtract(DateTimeOffset.UtcNow).TotalMinutes < 10;

        public CustomManagerFactory(IRetailServerConfiguration retailServerConfiguration)
        {
            _retailServerConfiguration = retailServerConfiguration;
        }

        public T GetManager<T>(string storeId) where T : IEntityManager
        {
            // Only the last store is cached, so alternating between two stores rebuilds the token
            // and factory on every switch.
            if (_storeId != storeId || IsExpired)
                Initialize(storeId);

            return _managerFactory.GetManager<T>();
        }

        private void Initialize(string storeId)
        {
            // The false argument turns off authority validation in the authentication context.
            var authenticationContext = new AuthenticationContext(_retailServerConfiguration.Authority, false);

            var task = AuthenticationTask(authenticationContext);
            // Wait blocks the caller until the token arrives; a failed acquisition surfaces from
            // Wait wrapped in an AggregateException.
            task.Wait();

            var authenticationResult = task.Result;

            var clientCredentialsToken = new ClientCredentialsToken(authenticationResult.AccessToken);

            var context = RetailServerContext.Create(new Uri(_retailServerConfiguration.RetailServerUri), storeId, clientCredentialsToken);

            var managerFactory = ManagerFactory.Create(context);

            // The cache fields are assigned only after every step has succeeded, so a failed
            // Initialize leaves the previous store, expiry and factory in place.
            _storeId = storeId;
            // Expiry is converted to UTC so IsExpired compares it against UtcNow.
            _expiresOn = authenticationResult.ExpiresOn.ToUniversalTime();
            _managerFactory = managerFactory;
        }

        private Task<AuthenticationResult> AuthenticationTask(AuthenticationContext authenticationContext)
        {
            // The token request runs on a thread-pool thread, so the blocking Wait above does not
            // hold the continuation on the caller's context.
            return Task.Run(async () =>
            {
                var credential = new ClientCredential(_retailServerConfiguration.ClientId, _retailServerConfiguration.ClientSecret);
                const string resource = "https://commerce.dynamics.com";

                return await authenticationContext.AcquireTokenAsync(resource, credential);
            });
        }
    }
}
