/*
 * Declares query, add, update and delete operations for Schedule aggregates; unlike the door
 * contract, add and update take the domain type itself rather than a broker payload.
 */
using Ixdalin.OSSSO.Domain.AggregatesModel;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Ixdalin.OSSSO.Application.Services.Schedules
{
    public interface ISchedulesService
    {
        Task<List<Schedule>> QueryAsync(Guid? id, CancellationToken cancellationToken);
        Task<Schedule> AddAsync(Schedule scheduleToAdd, CancellationToken cancellationToken);
        Task<Schedule> UpdateAsync(Schedule scheduleToUpdate, CancellationToken cancellationToken);
        Task<Schedule> DeleteAsync(Guid id, CancellationToken cancellationToken);
    }
}
