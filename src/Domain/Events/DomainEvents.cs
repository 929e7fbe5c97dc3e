/*
 * Defines MediatR notifications that each carry the updater, site or door they concern. Entities
 * queue them with AddDomainEvent, and the unit of work publishes them after saving. Each one holds
 * a reference to the entity, not a snapshot of its values.
 */
using Ixdalin.OSSSO.Domain.AggregatesModel;
using MediatR;

namespace Ixdalin.OSSSO.Domain.Events
{
    public class UpdaterAddedDomainEvent : INotification
    {
        public UpdaterAddedDomainEvent(Updater updater) => Updater = updater;

        public Updater Updater { get; }
    }

    public class UpdaterModifiedDomainEvent : INotification
    {
        public UpdaterModifiedDomainEvent(Updater updater) => Updater = updater;

        public Updater Updater { get; }
    }

    public class UpdaterRemovedDomainEvent : INotification
    {
        public UpdaterRemovedDomainEvent(Updater updater) => Updater = updater;

        public Updater Updater { get; }
    }

    public class SiteModifiedDomainEvent : INotification
    {
        public SiteModifiedDomainEvent(Site site) => Site = site;

        public Site Site { get; }
    }

    public class DoorAddedDomainEvent : INotification
    {
        public DoorAddedDomainEvent(Door door) => Door = door;

        public Door Door { get; }
    }
}
