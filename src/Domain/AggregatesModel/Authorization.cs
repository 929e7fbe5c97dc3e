/*
 * Models an authorization as a named list of doors and door groups. Each entry links to its target
 * by id and by object, optionally links to a Schedule, and carries a toggle flag. The repository
 * interface adds query, find, add, update and delete, with changes committed through the shared
 * unit of work.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixdalin.OSSSO.Domain.AggregatesModel
{
    /// <summary>
    /// A named set of doors and door groups, each with an optional schedule.
    /// </summary>
    public class Authorization
    {
        /// <summary>
        /// Leaves Id as an empty Guid and both lists empty; only the other constructor assigns a
        /// new Guid.
        /// </summary>
        public Authorization()
        {
        }

        public Authorization(string name, string description, IEnumerable<AuthorizedDoor> doors, IEnumerable<AuthorizedDoorGroup> doorGroups)
        {
            Id = Guid.NewGuid();
            Name = name;
            Description = description;
            // Both sequences are copied into new lists, so later changes to the caller's sequences
            // don't affect the authorization. A null sequence makes ToList throw
            // ArgumentNullException.
            Doors = doors.ToList();
            DoorGroups = doorGroups.ToList();
        }

        public Guid Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public List<AuthorizedDoor> Doors { get; set; } = new List<AuthorizedDoor>();

        public List<AuthorizedDoorGroup> DoorGroups { get; set; } = new List<AuthorizedDoorGroup>();
    }

    public class AuthorizedDoor
    {
        public Guid DoorId { get; set; }

        public Door Door { get; set; }

        /// <summary>
        /// Null: no schedule, the door opens at any time.
        /// </summary>
        public Guid? ScheduleId { get; set; }

        public Schedule Schedule { get; set; }

        public bool IsToggleEnabled { get; set; }
    }

    public class AuthorizedDoorGroup
    {
        public Guid DoorGroupId { get; set; }

        public DoorGroup DoorGroup { get; set; }

        /// <summary>
        /// Holds the same id-plus-object pairing as AuthorizedDoor, but targets a whole door group.
        /// </summary>
        public Guid? ScheduleId { get; set; }

        public Schedule Schedule { get; set; }

        public bool IsToggleEnabled { get; set; }
    }

    public interface IAuthorizationRepository : Common.IRepository
    {
        /// <summary>
        /// No ids: all authorizations; otherwise those with the given ids.
        /// </summary>
        System.Threading.Tasks.Task<List<Authorization>> QueryAsync(IEnumerable<Guid> ids, System.Threading.CancellationToken cancellationToken);

        System.Threading.Tasks.Task<Authorization> FindAsync(Guid id, System.Threading.CancellationToken cancellationToken);

        Authorization Add(Authorization authorization);

        void Update(Authorization authorization);

        void Delete(Authorization authorization);
    }
}
