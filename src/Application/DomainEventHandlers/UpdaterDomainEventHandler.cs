/*
 * Mirrors updater domain events onto the updater connection service: an added updater is added, a
 * removed one is removed and a modified one is updated. One class implements all three MediatR
 * handler interfaces, so each event type is routed to its matching Handle overload, and each
 * overload rejects a null notification first.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.OSSSO.Application.Services.UpdaterConnections;
using Ixdalin.OSSSO.Domain.Events;
using MediatR;

namespace Ixdalin.OSSSO.Application.DomainEventHandlers
{
    public class UpdaterDomainEventHandler : INotificationHandler<UpdaterAddedDomainEvent>, INotificationHandler<UpdaterRemovedDomainEvent>, INotificationHandler<UpdaterModifiedDomainEvent>
    {
        private readonly IUpdaterConnectionService _connectionService;

        public UpdaterDomainEventHandler(IUpdaterConnectionService connectionService)
        {
            _connectionService = connectionService ?? throw new ArgumentNullException(nameof(connectionService));
        }


        public Task Handle(UpdaterAddedDomainEvent notification, CancellationToken cancellationToken)
        {
            if (notification is null)
            {
                throw new ArgumentNullException(nameof(notification));
            }

            // Only the updater is passed to the service; its task is returned so the publisher
            // awaits the add.
            return _connectionService.AddUpdaterAsync(notification.Updater);
        }

        public Task Handle(UpdaterRemovedDomainEvent notification, CancellationToken cancellationToken)
        {
            if (notification is null)
            {
                throw new ArgumentNullException(nameof(notification));
            }

            // Removal runs synchronously, so a completed task is returned once RemoveUpdater has
            // finished.
            _connectionService.RemoveUpdater(notification.Updater);
            return Task.CompletedTask;
        }

        public Task Handle(UpdaterModifiedDomainEvent notification, CancellationToken cancellationToken)
        {
            if (notification is null)
            {
                throw new ArgumentNullException(nameof(notification));
            }

            return _connectionService.UpdateUpdaterAsync(notification.Updater);
        }
    }
}
