/*
 * Loads and stores door groups through the shared EF Core context, and each query also loads the
 * group's site and its door memberships. Reads run through one included query, and writes only set
 * change tracker state, which reaches the database when the context's changes are saved, for
 * example through UnitOfWork. Update reconciles the member list of a group that is already
 * tracked, so stored member rows are reused rather than tracked a second time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.OSSSO.Domain.AggregatesModel;
using Ixdalin.OSSSO.Domain.Common;
using Microsoft.EntityFrameworkCore;

namespace Ixdalin.OSSSO.Infrastructure.Repositories
{
    public class DoorGroupRepository : IDoorGroupRepository
    {
        private readonly OssSoContext _context;

        public DoorGroupRepository(OssSoContext context)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
        }

        public IUnitOfWork UnitOfWork => _context;

        /// <summary>
        /// Site is included so callers can read g.Site, and GetByDoorGroupIdAsync filters on
        /// Site.OssSoId; DoorGroupDoors is included for Update's reconciliation.
        /// </summary>
        private IQueryable<DoorGroup> DoorGroups => _context.DoorGroups.Include(g => g.Site).Include(g => g.DoorGroupDoors);

        /// <summary>
        /// A null id returns every group; otherwise the list holds at most the group with that id.
        /// </summary>
        public Task<List<DoorGroup>> QueryAsync(Guid? id, CancellationToken cancellationToken)
            => DoorGroups.Where(g => id == null || g.Id == id).ToListAsync(cancellationToken);

        public Task<List<DoorGroup>> QueryAsync(IEnumerable<Guid> ids, CancellationToken cancellationToken)
        {
            // The ids are materialized once so the query gets a concrete list; an empty list gives
            // an empty result.
            var idList = ids.ToList();
            return DoorGroups.Where(g => idList.Contains(g.Id)).ToListAsync(cancellationToken);
        }

        public Task<DoorGroup> FindAsync(Guid id, CancellationToken cancellationToken)
            => DoorGroups.FirstOrDefaultAsync(g => g.Id == id, cancellationToken);

        /// <summary>
        /// Both the group's and the site's OssSo ids must match, so the same group number at two
        /// sites gives two different groups; returns null when none matches.
        /// </summary>
        public Task<DoorGroup> GetByDoorGroupIdAsync(int doorGroupId, int siteId, CancellationToken cancellationToken)
            => DoorGroups.FirstOrDefaultAsync(g => g.OssSoId == doorGroupId && g.Site.OssSoId == siteId, cancellationToken);

        public DoorGroup Add(DoorGroup doorGroup) => _context.DoorGroups.Add(doorGroup).Entity;

        /// <summary>
        /// The members of a stored group may have been replaced by new objects: a member whose door
        /// stays keeps its stored object, so no member is tracked twice.
        /// </summary>
        public void Update(DoorGroup doorGroup)
        {
            var changeTracker = _context.ChangeTracker;
            // Off so that Entries does not run DetectChanges and start tracking the replacement
            // member objects before they are matched against the stored ones; the finally block
            // turns it back on even when a step throws.
            changeTracker.AutoDetectChangesEnabled = false;
            try
            {
                // An untracked group is attached whole by Update, with no member reconciliation.
                if (_context.Entry(doorGroup).State == EntityState.Detached)
                {
                    _context.DoorGroups.Update(doorGroup);
                    return;
                }

                // Stored members are this group's tracked DoorGroupDoor entries that are not newly
                // Added.
                var stored = changeTracker.Entries<DoorGroupDoor>()
                    .Where(e => e.Entity.DoorGroupId == doorGroup.Id && e.State != EntityState.Added)
                    .Select(e => e.Entity)
                    .ToList();
                // Example: stored members are doors 1 and 2, and the group now holds new objects
                // for doors 2 and 3; doorIds is {2, 3}.
                var doorIds = doorGroup.DoorGroupDoors.Where(m => !stored.Contains(m)).Select(m => m.DoorId).Distinct().ToList();

                // In the example, the stored member for door 1 is marked for deletion.
                foreach (var member in stored.Where(m => !doorIds.Contains(m.DoorId)))
                {
                    _context.Remove(member);
                }

                // In the example, the list becomes the stored object for door 2 and a new member
                // for door 3; duplicate door ids were already collapsed by Distinct.
                doorGroup.DoorGroupDoors = doorIds
                    .Select(doorId => stored.FirstOrDefault(m => m.DoorId == doorId)
                                      ?? new DoorGroupDoor { DoorId = doorId, DoorGroupId = doorGroup.Id, DoorGroup = doorGroup })
                    .ToList();
            }
            finally
            {
                changeTracker.AutoDetectChangesEnabled = true;
            }
        }

        public void Delete(DoorGroup doorGroup) => _context.DoorGroups.Remove(doorGroup);
    }
}
