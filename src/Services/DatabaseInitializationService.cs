using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.OSSSO.Infrastructure;
using Ixdalin.OSSSO.Infrastructure.Services;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Polly;
using Polly.Retry;

namespace Ixdalin.OSSSO.Services
{
    /// <summary>
    /// Service that performs EF database migrations (if database is available) and data sync while the host is starting.
    /// Will wait until the database is available to do this.
    /// Uses the Polly library to do this.
    /// </summary>
    public class DatabaseInitializationService : IHostedService
    {
        /// <summary>
        /// Injected into a singleton hosted service, so this context lives for the whole process.
        /// </summary>
        private readonly OssSoContext _dbContext;
        private readonly DatabaseSeeder _databaseSeeder;
        private readonly ILogger<DatabaseInitializationService> _logger;
        private readonly AsyncRetryPolicy _retryPolicy;
        private bool _isSeedingRequired;

        /// <summary>
        /// Create a new instance of the <see cref="DatabaseInitializationService"/>.
        /// </summary>
        /// <param name="dbContext">The <see cref="OssSoContext"/> to use for checking migrations to apply and applying them.</param>
        /// <param name="databaseSeeder">The data initializer to use for seeding the database.</param>
        /// <param name="logger">The <see cref="ILogger"/> to use for logging on the <see cref="DatabaseInitializationService"/>.</param>
        public DatabaseInitializationService(OssSoContext dbContext, DatabaseSeeder databaseSeeder, ILogger<DatabaseInitializationService> logger)
        {
            _dbContext = dbContext ?? throw new ArgumentNullException(nameof(dbContext));
            _databaseSeeder = databaseSeeder ?? throw new ArgumentNullException(nameof(databaseSeeder));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            // Handles SQL errors only: 1 try plus 5 retries, 20 seconds apart, so about 100
            // seconds of waiting before the error reaches StartAsync.
            _retryPolicy = Policy
               .Handle<SqlException>()
               .WaitAndRetryAsync(
                                  5,
                                  _ => TimeSpan.FromSeconds(20),
                                  (ex, _, retryCount, __) => _logger.LogWarning(ex, "Database initialization failed (attempt {RetryCount}): {ExceptionMessage}", retryCount, ex.Message));
        }


        /// <inheritdoc />
        public async Task StartAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("Database initialization: ensuring databases are available and up-to-date");
            try
            {
                await _retryPolicy.ExecuteAsync(MigrateDatabasesAsync, cancellationToken);
                _logger.LogInformation("Database initialization complete");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Database initialization failed: {ExceptionMessage}", ex.Message);
                // Rethrown so a database that cannot be reached stops host startup instead of
                // letting the service run without it.
                throw;
            }
        }

        /// <inheritdoc />
        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        private async Task MigrateDatabasesAsync(CancellationToken cancellationToken)
        {
            // Databases that are not SQL Server skip migration and are always seeded.
            var isSeedingRequired = true;
            // TestingContainers and LocalDB can not be created and migrated using this strategy (they do not originate from migrations)
            if (_dbContext.Database.IsSqlServer())
            {
                var migrationsToApply = (await _dbContext.Database.GetPendingMigrationsAsync(cancellationToken)).ToArray();

                // Check if the first pending migration is the "initial" one means that it must be seeded;
                // a retry after it was applied still seeds
                _isSeedingRequired |= migrationsToApply.Length != 0 && migrationsToApply[0].EndsWith("_Initial");
                isSeedingRequired = _isSeedingRequired;

                // Must run after the pending migrations are read, since afterwards none are
                // pending.
                await _dbContext.Database.MigrateAsync(cancellationToken);
            }

            if (isSeedingRequired)
            {
                await _databaseSeeder.SeedDatabaseAsync(cancellationToken);
            }
        }
    }
}
