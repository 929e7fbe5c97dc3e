/*
 * Loads and stores schedules through the shared EF Core context, without related data. Writes only
 * mark entities in the change tracker and are saved through UnitOfWork.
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
    public class ScheduleRepository : IScheduleRepository
    {
        private readonly OssSoContext _context;

        public ScheduleRepository(OssSoContext context)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
        }

        public IUnitOfWork UnitOfWork => _context;

        /// <summary>
        /// A null id returns every schedule; otherwise the list holds at most one.
        /// </summary>
        public Task<List<Schedule>> QueryAsync(Guid? id, CancellationToken cancellationToken)
            => _context.Schedules.Where(s => id == null || s.Id == id).ToListAsync(cancellationToken);

        public Task<List<Schedule>> QueryAsync(IEnumerable<Guid> ids, CancellationToken cancellationToken)
        {
            // The ids are materialized once for the query; an empty list gives an empty result.
            var idList = ids.ToList();
            return _context.Schedules.Where(s => idList.Contains(s.Id)).ToListAsync(cancellationToken);
        }

        /// <summary>
        /// Returns null when no schedule has this id.
        /// </summary>
        public Task<Schedule> FindAsync(Guid id, CancellationToken cancellationToken)
            => _context.Schedules.FirstOrDefaultAsync(s => s.Id == id, cancellationToken);

        public Schedule Add(Schedule schedule) => _context.Schedules.Add(schedule).Entity;

        /// <summary>
        /// An untracked schedule is attached and marked modified.
        /// </summary>
        public void Update(Schedule schedule) => _context.Schedules.Update(schedule);

        public void Delete(Schedule schedule) => _context.Schedules.Remove(schedule);
    }
}
