using System;
using System.Net.Http;

namespace Yak
{
    public static class PackageRepositoryFactory
    {
        public static IPackageRepository Create(string source, ProductHeaderValue productInformation = null)
        {
            return Create(source, httpClient: null, productInformation: productInformation);
        }

        /// <summary>
        /// A supplied HttpClient is wrapped in a Connection; without one, ApiPackageRepository is
        /// built from the product information and URI. Local sources use the path as their name
        /// too.
        /// </summary>
        public static IPackageRepository Create(string source, HttpClient httpClient, ProductHeaderValue productInformation)
        {
            Ensure.ArgumentNotNullOrEmptyString(source);

            if (IsHttp(source))
            {
                if (httpClient != null)
                {
                    var connection = new Connection(productInformation, new Uri(source), httpClient);
                    return new ApiPackageRepository(connection, source);
                }
                return new ApiPackageRepository(productInformation, new Uri(source), source);
            }

            return new LocalPackageRepository(source, source);
        }

        static bool IsHttp(string source)
        {
            return source.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || source.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        }
    }
}
