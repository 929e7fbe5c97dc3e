/*
 * Handles a modified site by forwarding the site's card technology details to the updater
 * connection service.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.OSSSO.Application.Services.UpdaterConnections;
using Ixdalin.OSSSO.Domain.Events;
using MediatR;

namespace Ixdalin.OSSSO.Application.DomainEventHandlers
{
    public class SiteDomainEventHandler : INotificationHandler<SiteModifiedDomainEvent>
    {
        private readonly IUpdaterConnectionService _connectionService;

        public SiteDomainEventHandler(IUpdaterConnectionService connectionService)
        {
            _connectionService = connectionService ?? throw new ArgumentNullException(nameof(connectionService));
        }


        public Task Handle(SiteModifiedDomainEvent notification, CancellationToken cancellationToken)
        {
            if (notification is null)
            {
                throw new ArgumentNullException(nameof(notification));
            }

            var cardTechnologyDetails = notification?.Site?.CardTechnologyDetails;
            // A null Site or null details both end here, so a modified site with no card
            // technology details fails loudly instead of being skipped, and the exception reaches
            // the MediatR publisher.
            if (cardTechnologyDetails is null)
            {
                throw new InvalidOperationException("Missing card technology details for site.");
            }

            // This call is synchronous; the handler finishes only after it returns and then
            // reports an already completed task.
            _connectionService.UpdateCardTechnologyDetails(cardTechnologyDetails);

            return Task.CompletedTask;
        }
    }
}
