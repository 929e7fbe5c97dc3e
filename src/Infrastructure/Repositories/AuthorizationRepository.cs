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
    public class AuthorizationRepository : IAuthorizationRepository
    {
        private readonly OssSoContext _context;

        public AuthorizationRepository(OssSoContext context)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
        }

        public IUnitOfWork UnitOfWork => _context;

        /// <summary>
        /// Each door and group is loaded with its site and schedule, so callers get the whole
        /// authorization.
        /// </summary>
        private IQueryable<Authorization> Authorizations => _context.Authorizations
            .Include(a => a.Doors).ThenInclude(d => d.Door).ThenInclude(d => d.Site)
            .Include(a => a.Doors).ThenInclude(d => d.Schedule)
            .Include(a => a.DoorGroups).ThenInclude(g => g.DoorGroup).ThenInclude(g => g.Site)
            .Include(a => a.DoorGroups).ThenInclude(g => g.Schedule);

        public Task<List<Authorization>> QueryAsync(IEnumerable<Guid> ids, CancellationToken cancellationToken)
        {
            var idList = ids.ToList();
            // An empty id list returns every authorization, not none.
            return Authorizations.Where(a => idList.Count == 0 || idList.Contains(a.Id)).ToListAsync(cancellationToken);
        }

        public Task<Authorization> FindAsync(Guid id, CancellationToken cancellationToken)
            => Authorizations.FirstOrDefaultAsync(a => a.Id == id, cancellationToken);

        public Authorization Add(Authorization authorization) => _context.Authorizations.Add(authorization).Entity;

        /// <summary>
        /// An authorization mapped from a request while the stored one is tracked: the stored one
        /// takes its values, doors and door groups.
        /// </summary>
        public void Update(Authorization authorization)
        {
            // Local holds only tracked entities, so this runs no query.
            var stored = _context.Authorizations.Local.FirstOrDefault(a => a.Id == authorization.Id);
            // With nothing else tracked under this id, the given graph is attached as it is.
            // Attaching it next to a tracked copy would conflict on the key.
            if (stored is null || ReferenceEquals(stored, authorization))
            {
                _context.Authorizations.Update(authorization);
                return;
            }

            // SetValues copies scalar values only. The collections are replaced on the next lines.
            _context.Entry(stored).CurrentValues.SetValues(authorization);
            stored.Doors = authorization.Doors;
            stored.DoorGroups = authorization.DoorGroups;
        }

        public void Delete(Authorization authorization) => _context.Authorizations.Remove(authorization);
    }
}
