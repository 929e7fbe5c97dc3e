/*
 * Marks the updater at a reader's endpoint as initialized once the OSDP notification says that
 * reader's secure channel key has been set. MediatR routes the notification to Handle, which logs
 * at debug level and passes the endpoint and cancellation token to the updater service.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.OSSSO.Application.Services.Updaters;
using Ixdalin.OSSSO.OSDPForOSS.Notifications;
using MediatR;
using Microsoft.Extensions.Logging;

namespace Ixdalin.OSSSO.Application.DomainEventHandlers
{
    public class OsdpReaderEventHandler : INotificationHandler<ReaderSecureChannelKeySet>
    {
        private readonly IUpdaterService _updaterService;
        private readonly ILogger<OsdpReaderEventHandler> _logger;

        public OsdpReaderEventHandler(IUpdaterService updaterService, ILogger<OsdpReaderEventHandler> logger)
        {
            _updaterService = updaterService ?? throw new ArgumentNullException(nameof(updaterService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public Task Handle(ReaderSecureChannelKeySet notification, CancellationToken cancellationToken)
        {
            if (notification is null)
            {
                throw new ArgumentNullException(nameof(notification));
            }

            _logger.LogDebug("Marking reader {EndPoint} as initialized...", notification.EndPoint);
            // The service's task is returned directly, so its failure or cancellation reaches
            // whoever published the notification.
            return _updaterService.MarkUpdaterAsInitializedAsync(notification.EndPoint, cancellationToken);
        }
    }
}
