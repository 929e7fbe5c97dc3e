/*
 * Keeps the open updater reader connections in step with the stored updaters. InitializeAsync
 * opens a connection for each updater from IUpdaterService. AddUpdaterAsync builds a connection
 * through the factory, registers it under the updater id and starts it on a background task with
 * the default site's card technology details. UpdateUpdaterAsync replaces a connection only when
 * its address or port has changed, and UpdateCardTechnologyDetails sends new details to every
 * registered connection.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.OSSSO.Application.Services.Sites;
using Ixdalin.OSSSO.Application.Services.Updaters;
using Ixdalin.OSSSO.Domain.AggregatesModel;
using Microsoft.Extensions.Logging;

namespace Ixdalin.OSSSO.Application.Services.UpdaterConnections
{
    public class UpdaterConnectionService : IUpdaterConnectionService
    {
        private readonly IUpdaterConnectionRepository _connectionRepository;
        private readonly IUpdaterService _updaterService;
        private readonly ISitesService _sitesService;
        private readonly IUpdaterConnectionFactory _connectionFactory;
        private readonly ILogger<UpdaterConnectionService> _logger;

        public UpdaterConnectionService(IUpdaterConnectionRepository connectionRepository, IUpdaterService updaterService, ISitesService sitesService, 
            IUpdaterConnectionFactory connectionFactory, ILogger<UpdaterConnectionService> logger)
        {
            _connectionRepository = connectionRepository ?? throw new ArgumentNullException(nameof(connectionRepository));
            _updaterService = updaterService ?? throw new ArgumentNullException(nameof(updaterService));
            _sitesService = sitesService ?? throw new ArgumentNullException(nameof(sitesService));
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }
        
        public async Task InitializeAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("Initializing update reader connection service...");
            
            var updaters = await _updaterService.GetAllAsync(cancellationToken);

            foreach (var updater in updaters)
            {
                // Updaters are added one after another; an exception from one, such as a duplicate
                // id or a null secure channel key, ends the loop, and the later updaters get no
                // connection.
                await AddUpdaterAsync(updater);
            }
        }

        public async Task AddUpdaterAsync(Updater updater)
        {
            var ipEndPoint = new IPEndPoint(updater.IPAddress, updater.Port);
            
            _logger.LogDebug("Adding updater {UpdaterId} ({EndPoint}) as {Initialized} reader...", updater.Id, ipEndPoint, updater.IsInitialized ? "initialized" : "uninitialized");
            
            // Always load default site at this moment, as we don't support site based per updater connection or backward connection service
            
            _logger.LogDebug("Loading default site for the card technology details...");
            
            // Null when no site exists; the connection then fails to start in the background.
            var defaultSite = await _sitesService.GetDefaultSiteAsync(CancellationToken.None);
            
            // Create new connection

            var connection = _connectionFactory.Create(ipEndPoint, updater.IsInitialized, updater.SecureChannelKey);
            
            // The connection is registered before it starts, so a duplicate id throws before
            // anything runs, and it can be removed or updated while it is still connecting.
            _connectionRepository.Add(updater.Id, connection);
            
            // Start connection
            
            _ = Task.Run(async () =>
            {
                // Errors in this background task are only logged; AddUpdaterAsync has already
                // returned, and the connection stays registered in the repository.
                try
                {
                    // Update card technology info
                
                    connection.UpdateCardTechnologyDetails(defaultSite.CardTechnologyDetails);
                
                    // Connect to updater
                
                    await connection.ConnectAsync();
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Error while connecting to updater.");
                }
            });
        }

        /// <summary>
        /// Unregisters and then disposes the connection; for an unknown id it only logs, so a
        /// second call for the same id has no further effect.
        /// </summary>
        public void RemoveUpdater(Updater updater)
        {
            _logger.LogDebug("Removing updater {UpdaterId}...", updater.Id);
            
            if (!_connectionRepository.Remove(updater.Id, out var connection))
            {
                _logger.LogDebug("Missing connection for updater {UpdaterId}", updater.Id);
                return;
            }
            
            connection.Dispose();
        }

        /// <summary>
        /// Removal must come before the add, because the repository throws when a second connection
        /// is registered under the same id.
        /// </summary>
        public async Task UpdateUpdaterAsync(Updater updater)
        {
            _logger.LogDebug("Updating updater {UpdaterId} to {IpAddress}:{Port}...", updater.Id, updater.IPAddress, updater.Port);
            
            if (!_connectionRepository.TryGetConnection(updater.Id, out var connection))
            {
                _logger.LogDebug("Missing connection for updater {UpdaterId}", updater.Id);
                return;
            }

            // Equals is used because IPAddress is a reference type. Only address and port are
            // compared, so a change to IsInitialized or the secure channel key alone does not
            // rebuild the connection.
            if (Equals(connection.EndPoint.Address, updater.IPAddress) && connection.EndPoint.Port == updater.Port)
            {
                _logger.LogTrace("No connection update for updater {UpdaterId}, as same information as before", updater.Id);
                return;
            }

            // Remove old connection

            RemoveUpdater(updater);
            
            // Add new connection
            
            await AddUpdaterAsync(updater);
        }

        /// <summary>
        /// Only connections registered at the time of the call get these details; connections added
        /// later take theirs from the default site that AddUpdaterAsync loads.
        /// </summary>
        public void UpdateCardTechnologyDetails(CardTechnologyDetails details)
        {
            if (details == null)
            {
                throw new ArgumentNullException(nameof(details));
            }

            _logger.LogDebug("Updating site card technology details...");

            // GetAll returns a copy, so each connection is updated outside the repository lock.
            foreach (var connection in _connectionRepository.GetAll())
            {
                connection.UpdateCardTechnologyDetails(details);
            }
        }
    }
}
