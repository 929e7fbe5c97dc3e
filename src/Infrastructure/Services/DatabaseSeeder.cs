/*
 * Prepares the database in two ordered steps: schema creation first, then the site check. Only
 * when no site exists does it add one and save once.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.OSSSO.Domain.AggregatesModel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Ixdalin.OSSSO.Infrastructure.Services
{
    /// <summary>
    /// Creates the schema of a database that does not come from migrations, and adds the default
    /// site when there is none; running it again adds nothing.
    /// </summary>
    public class DatabaseSeeder
    {
        private readonly OssSoContext _context;
        private readonly ILogger<DatabaseSeeder> _logger;

        public DatabaseSeeder(OssSoContext context, ILogger<DatabaseSeeder> logger)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public async Task SeedDatabaseAsync(CancellationToken cancellationToken)
        {
            // On SQL Server the schema is left to migrations. Otherwise EnsureCreatedAsync returns
            // true only when it created the database, so the log line appears only then.
            if (!_context.Database.IsSqlServer() && await _context.Database.EnsureCreatedAsync(cancellationToken))
            {
                _logger.LogInformation("Database created");
            }

            // Any existing site, not only the default one, ends seeding.
            if (await _context.Sites.AnyAsync(cancellationToken))
            {
                return;
            }

            // The default site has site id 1, 24 hours card validity and no card technology set.
            _context.Sites.Add(new Site
            {
                Id = Guid.NewGuid(),
                OssSoId = 1,
                CardValidityHours = 24,
                CardTechnologyDetails = new CardTechnologyDetails(CardTechnologyType.NotSet, 0, null, null, 0, null)
            });
            await _context.SaveChangesAsync(cancellationToken);
            _logger.LogInformation("Default site added");
        }
    }
}
