// Stand-in for the maker's hosting library (Ixdalin.Ace.Hosting): only the members that the
// service calls, written from its callers.
using System;
using System.Globalization;
using System.IO;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace Ixdalin.Ace.Hosting.Configuration
{
    public interface ICultureProvider
    {
        CultureInfo GetCulture();
    }

    /// <summary>
    /// The culture named by the setting "Culture", else the current culture.
    /// </summary>
    public class AceCultureProvider : ICultureProvider
    {
        private readonly IConfiguration _configuration;

        public AceCultureProvider(IConfiguration configuration)
        {
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        }

        public CultureInfo GetCulture()
        {
            var name = _configuration["Culture"];
            return string.IsNullOrEmpty(name) ? CultureInfo.CurrentCulture : CultureInfo.GetCultureInfo(name);
        }
    }

    public class DatabaseOptions
    {
        public string ConnectionString { get; set; }

        public bool TrustDbCertificate { get; set; }

        public string InitialCatalog { get; set; }
    }
}

namespace Ixdalin.Ace.Hosting.Common
{
    public static class ConnectionStringHelper
    {
        /// <summary>
        /// Applies the certificate trust and, when given, the initial catalog to a SQL Server
        /// connection string.
        /// </summary>
        public static string TransformAceConnectionString(string connectionString, bool trustDbCertificate, string initialCatalog)
        {
            var builder = new SqlConnectionStringBuilder(connectionString)
            {
                TrustServerCertificate = trustDbCertificate
            };

            if (!string.IsNullOrEmpty(initialCatalog))
            {
                builder.InitialCatalog = initialCatalog;
            }

            return builder.ConnectionString;
        }
    }
}

namespace Ixdalin.Ace.Hosting.Constants
{
    public static class PathConstants
    {
        /// <summary>
        /// The log folder, beside the service's binaries.
        /// </summary>
        public static string LogPath { get; } = Path.Combine(AppContext.BaseDirectory, "logs");
    }
}
