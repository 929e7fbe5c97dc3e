/*
 * Loads and stores sites through the shared EF Core context. Sites are looked up either by Guid or
 * by their OssSo site id. Writes only set change tracker state, which is saved through UnitOfWork.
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
    public class SiteRepository : ISiteRepository
    {
        private readonly OssSoContext _context;

        public SiteRepository(OssSoContext context)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
        }

        public IUnitOfWork UnitOfWork => _context;

        /// <summary>
        /// Ordered by site id, so the default site is the one with the lowest site id.
        /// </summary>
        public Task<List<Site>> QueryAsync(Guid? id, CancellationToken cancellationToken)
            => _context.Sites.Where(s => id == null || s.Id == id).OrderBy(s => s.OssSoId).ToListAsync(cancellationToken);

        /// <summary>
        /// Returns null when no site has this Guid.
        /// </summary>
        public Task<Site> FindAsync(Guid id, CancellationToken cancellationToken)
            => _context.Sites.FirstOrDefaultAsync(s => s.Id == id, cancellationToken);

        /// <summary>
        /// Matches the numeric OssSo site id; the first match is returned, or null when none
        /// matches.
        /// </summary>
        public Task<Site> GetBySiteIdAsync(int siteId, CancellationToken cancellationToken)
            => _context.Sites.FirstOrDefaultAsync(s => s.OssSoId == siteId, cancellationToken);

        /// <summary>
        /// Returns the tracked entity that EF Core marks as Added.
        /// </summary>
        public Site Add(Site site) => _context.Sites.Add(site).Entity;

        public void Update(Site site) => _context.Sites.Update(site);

        public void Delete(Site site) => _context.Sites.Remove(site);
    }
}
