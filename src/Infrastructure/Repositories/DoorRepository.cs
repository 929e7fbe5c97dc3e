/*
 * Loads and stores doors through the shared EF Core context. Each query includes the door's site
 * and its group memberships. Add, Update and Delete only set change tracker state, which is
 * written when the context is saved through UnitOfWork.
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
    public class DoorRepository : IDoorRepository
    {
        private readonly OssSoContext _context;

        public DoorRepository(OssSoContext context)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
        }

        public IUnitOfWork UnitOfWork => _context;

        /// <summary>
        /// Site is included because GetByDoorIdAsync filters on Site.OssSoId and callers read it.
        /// </summary>
        private IQueryable<Door> Doors => _context.Doors.Include(d => d.Site).Include(d => d.DoorGroupDoors);

        /// <summary>
        /// A null id returns all doors; otherwise the list holds at most one door.
        /// </summary>
        public Task<List<Door>> QueryAsync(Guid? id, CancellationToken cancellationToken)
            => Doors.Where(d => id == null || d.Id == id).ToListAsync(cancellationToken);

        public Task<List<Door>> QueryAsync(IEnumerable<Guid> ids, CancellationToken cancellationToken)
        {
            // The ids are materialized once so the query gets a list; an empty list yields no
            // doors.
            var idList = ids.ToList();
            return Doors.Where(d => idList.Contains(d.Id)).ToListAsync(cancellationToken);
        }

        public Task<Door> FindAsync(Guid id, CancellationToken cancellationToken)
            => Doors.FirstOrDefaultAsync(d => d.Id == id, cancellationToken);

        /// <summary>
        /// Both the door's and the site's OssSo ids must match; returns null when no door matches.
        /// </summary>
        public Task<Door> GetByDoorIdAsync(int doorId, int siteId, CancellationToken cancellationToken)
            => Doors.FirstOrDefaultAsync(d => d.OssSoId == doorId && d.Site.OssSoId == siteId, cancellationToken);

        public Door Add(Door door) => _context.Doors.Add(door).Entity;

        /// <summary>
        /// A new door (no id yet) is added, a stored one updated.
        /// </summary>
        public void Update(Door door) => _context.Doors.Update(door);

        public void Delete(Door door) => _context.Doors.Remove(door);
    }
}
