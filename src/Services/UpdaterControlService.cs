using System;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.OSSSO.Application.Services.UpdaterConnections;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Ixdalin.OSSSO.Services
{
    /// <summary>
    /// Host service that performs initialization of the update-reader control service.
    /// </summary>
    public class UpdaterControlService : BackgroundService
    {
        /// <summary>
        /// Owns the reader connections; this service only starts it and logs how it ended.
        /// </summary>
        private readonly IUpdaterConnectionService _connectionService;
        private readonly ILogger<UpdaterControlService> _logger;

        /// <summary>
        /// Create a new instance of the <see cref="UpdaterControlService"/>.
        /// </summary>
        /// <param name="connectionService">Manages the update reader connections.</param>
        /// <param name="logger">The <see cref="ILogger"/> to use for logging on the <see cref="UpdaterControlService"/>.</param>
        public UpdaterControlService(IUpdaterConnectionService connectionService, ILogger<UpdaterControlService> logger)
        {
            _connectionService = connectionService ?? throw new ArgumentNullException(nameof(connectionService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <inheritdoc />
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("Starting update reader control service...");

            try
            {
                // Exceptions are logged and swallowed, so if initialization fails the host keeps
                // running without reader connections.
                await _connectionService.InitializeAsync(stoppingToken);
            }
            catch (OperationCanceledException tcex)
            {
                _logger.LogWarning(tcex, "The task was cancelled.");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Something went totally wrong.");
            }
        }
    }
}
