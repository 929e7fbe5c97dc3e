/*
 * Models a lock with its site, door id, name, description and two unlock times. Its membership in
 * door groups is kept as DoorGroupDoor link rows on the door side. Create runs the full UpdateDoor
 * and then queues a DoorAddedDomainEvent, which the unit of work publishes after saving. The
 * shorter UpdateDoor changes only the scalar fields, while the longer one also brings group
 * membership in line with a given list. DoorGroup, the link class and two repository interfaces
 * follow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.OSSSO.Domain.Common;
using Ixdalin.OSSSO.Domain.Events;

namespace Ixdalin.OSSSO.Domain.AggregatesModel
{
    /// <summary>
    /// A lock; its door id (OssSoId) is unique within its site.
    /// </summary>
    public class Door : Entity
    {
        /// <summary>
        /// Protected, so outside code builds doors through Create. Id is never assigned in this
        /// class, so link rows built during Create carry its default value in DoorId, alongside the
        /// Door object itself.
        /// </summary>
        protected Door()
        {
        }

        public Guid Id { get; private set; }

        /// <summary>
        /// Declared as ushort, so door ids can only be 0 to 65535.
        /// </summary>
        public ushort OssSoId { get; private set; }

        public Site Site { get; private set; }

        public string Name { get; private set; }

        public string Description { get; private set; }

        public TimeSpan DefaultUnlockTime { get; private set; }

        public TimeSpan ExtendedUnlockTime { get; private set; }

        public List<DoorGroupDoor> DoorGroupDoors { get; private set; } = new List<DoorGroupDoor>();

        public static Door Create(Site site, ushort ossSoId, string name, string description,
            TimeSpan defaultUnlockTime, TimeSpan extendedUnlockTime, IEnumerable<DoorGroup> doorGroups)
        {
            var door = new Door();
            door.UpdateDoor(site, ossSoId, name, description, defaultUnlockTime, extendedUnlockTime, doorGroups);
            // The event is only queued here; it stays with the door until the unit of work
            // publishes it after saving.
            door.AddDomainEvent(new DoorAddedDomainEvent(door));
            return door;
        }

        /// <summary>
        /// Overwrites every scalar field and raises no domain event; group membership is left
        /// untouched.
        /// </summary>
        public void UpdateDoor(Site site, ushort ossSoId, string name, string description,
            TimeSpan defaultUnlockTime, TimeSpan extendedUnlockTime)
        {
            Site = site;
            OssSoId = ossSoId;
            Name = name;
            Description = description;
            DefaultUnlockTime = defaultUnlockTime;
            ExtendedUnlockTime = extendedUnlockTime;
        }

        /// <summary>
        /// Also makes the door a member of exactly the given door groups.
        /// </summary>
        public void UpdateDoor(Site site, ushort ossSoId, string name, string description,
            TimeSpan defaultUnlockTime, TimeSpan extendedUnlockTime, IEnumerable<DoorGroup> doorGroups)
        {
            UpdateDoor(site, ossSoId, name, description, defaultUnlockTime, extendedUnlockTime);

            // Materialized once so the lambdas below don't enumerate the caller's sequence again.
            // A null sequence throws here, after the scalar fields have already changed.
            var groups = doorGroups.ToList();
            // Groups are matched by Id alone. Memberships whose group is missing from the new list
            // are dropped first.
            DoorGroupDoors.RemoveAll(member => groups.All(group => group.Id != member.DoorGroupId));
            // Example: current groups A and B with new list B and C removes A, keeps B's existing
            // row and adds C. A group listed twice gets one row, because DoorGroupDoors is checked
            // again after each add.
            foreach (var group in groups.Where(group => DoorGroupDoors.All(member => member.DoorGroupId != group.Id)))
            {
                DoorGroupDoors.Add(new DoorGroupDoor { DoorId = Id, Door = this, DoorGroupId = group.Id, DoorGroup = group });
            }
        }
    }

    public class DoorGroup
    {
        public DoorGroup()
        {
            // Every new DoorGroup gets a fresh Guid at construction, unlike Door, whose Id this
            // class never sets.
            Id = Guid.NewGuid();
        }

        public Guid Id { get; set; }

        public ushort OssSoId { get; set; }

        public Site Site { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public ICollection<DoorGroupDoor> DoorGroupDoors { get; set; } = new List<DoorGroupDoor>();
    }

    public class DoorGroupDoor
    {
        public Guid DoorId { get; set; }

        public Door Door { get; set; }

        public Guid DoorGroupId { get; set; }

        public DoorGroup DoorGroup { get; set; }
    }

    public interface IDoorRepository : IRepository
    {
        /// <summary>
        /// Null id: all doors.
        /// </summary>
        Task<List<Door>> QueryAsync(Guid? id, CancellationToken cancellationToken);

        /// <summary>
        /// Exactly the doors with the given ids.
        /// </summary>
        Task<List<Door>> QueryAsync(IEnumerable<Guid> ids, CancellationToken cancellationToken);

        Task<Door> FindAsync(Guid id, CancellationToken cancellationToken);

        /// <summary>
        /// Looks a door up by its door id and site id numbers rather than its Guid, since door ids
        /// are unique only within a site.
        /// </summary>
        Task<Door> GetByDoorIdAsync(int doorId, int siteId, CancellationToken cancellationToken);

        Door Add(Door door);

        void Update(Door door);

        void Delete(Door door);
    }

    public interface IDoorGroupRepository : IRepository
    {
        Task<List<DoorGroup>> QueryAsync(Guid? id, CancellationToken cancellationToken);

        Task<List<DoorGroup>> QueryAsync(IEnumerable<Guid> ids, CancellationToken cancellationToken);

        Task<DoorGroup> FindAsync(Guid id, CancellationToken cancellationToken);

        Task<DoorGroup> GetByDoorGroupIdAsync(int doorGroupId, int siteId, CancellationToken cancellationToken);

        DoorGroup Add(DoorGroup doorGroup);

        void Update(DoorGroup doorGroup);

        void Delete(DoorGroup doorGroup);
    }
}
