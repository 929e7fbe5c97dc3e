/*
 * Loads and stores updaters through the shared EF Core context. Updaters have int ids and can also
 * be found by their network end point. Writes are saved through UnitOfWork.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.OSSSO.Domain.AggregatesModel;
using Ixdalin.OSSSO.Domain.Common;
using Microsoft.EntityFrameworkCore;

namespace Ixdalin.OSSSO.Infrastructure.Repositories
{
    public class UpdaterRepository : IUpdaterRepository
    {
        private readonly OssSoContext _context;

        public UpdaterRepository(OssSoContext context)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
        }

        public IUnitOfWork UnitOfWork => _context;

        /// <summary>
        /// A null list returns all updaters and an empty list returns none; either way the results
        /// are ordered by Id.
        /// </summary>
        public Task<List<Updater>> QueryAsync(IList<int> ids, CancellationToken cancellationToken)
            => _context.Updaters.Where(u => ids == null || ids.Contains(u.Id)).OrderBy(u => u.Id).ToListAsync(cancellationToken);

        public Task<Updater> FindAsync(int id, CancellationToken cancellationToken)
            => _context.Updaters.FirstOrDefaultAsync(u => u.Id == id, cancellationToken);

        /// <summary>
        /// Both address and port must match the end point; returns null when no updater has them.
        /// </summary>
        public Task<Updater> FindByIpEndPointAsync(IPEndPoint ipEndPoint, CancellationToken cancellationToken)
            => _context.Updaters.FirstOrDefaultAsync(u => u.IPAddress == ipEndPoint.Address && u.Port == ipEndPoint.Port, cancellationToken);

        public Updater Add(Updater updater) => _context.Updaters.Add(updater).Entity;

        /// <summary>
        /// An untracked updater is attached and marked modified.
        /// </summary>
        public void Update(Updater updater) => _context.Updaters.Update(updater);

        public void Delete(Updater updater) => _context.Updaters.Remove(updater);
    }
}
