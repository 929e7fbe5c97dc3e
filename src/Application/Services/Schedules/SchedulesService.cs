/*
 * Passes schedule queries to the repository and carries out add, update and delete through it,
 * committing each change with one SaveEntitiesAsync call on the repository's unit of work. Add
 * gives the schedule a fresh Guid before storing it. Update and delete first load the stored
 * schedule by id and throw EntityNotFoundException when there is none, then return that loaded
 * schedule rather than the argument.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.OSSSO.Domain.AggregatesModel;
using Ixdalin.OSSSO.Domain.Exceptions;

namespace Ixdalin.OSSSO.Application.Services.Schedules
{
    /// <summary>
    /// Schedule persistence; an update replaces the stored week models.
    /// </summary>
    public class SchedulesService : ISchedulesService
    {
        private readonly IScheduleRepository _repository;

        public SchedulesService(IScheduleRepository repository)
        {
            // A null repository fails at construction rather than on the first call.
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        }

        public Task<List<Schedule>> QueryAsync(Guid? id, CancellationToken cancellationToken)
        {
            // A null id is passed through unchanged; the repository interface treats it as a
            // request for all schedules.
            return _repository.QueryAsync(id, cancellationToken);
        }

        public async Task<Schedule> AddAsync(Schedule scheduleToAdd, CancellationToken cancellationToken)
        {
            if (scheduleToAdd == null)
            {
                throw new ArgumentNullException(nameof(scheduleToAdd));
            }

            // Set to new entity to avoid ID update from service

            scheduleToAdd.Id = Guid.NewGuid();

            // The id was overwritten just above, so any id the caller sent is ignored and adding
            // the same object twice stores two schedules.
            var createdSchedule = _repository.Add(scheduleToAdd);
            await _repository.UnitOfWork.SaveEntitiesAsync(cancellationToken);

            return createdSchedule;
        }

        public async Task<Schedule> UpdateAsync(Schedule scheduleToUpdate, CancellationToken cancellationToken)
        {
            if (scheduleToUpdate == null)
            {
                throw new ArgumentNullException(nameof(scheduleToUpdate));
            }

            // Of the incoming object, only its Id and WeekModels are used.
            var schedule = await _repository.FindAsync(scheduleToUpdate.Id, cancellationToken);

            if (schedule == null)
            {
                throw new EntityNotFoundException($"There is no schedule with id {scheduleToUpdate.Id}");
            }

            // Only the week models are taken over. The list reference itself is assigned, so later
            // changes to the caller's list also reach the stored schedule.
            schedule.WeekModels = scheduleToUpdate.WeekModels;

            _repository.Update(schedule);
            await _repository.UnitOfWork.SaveEntitiesAsync(cancellationToken);
            return schedule;
        }

        public async Task<Schedule> DeleteAsync(Guid id, CancellationToken cancellationToken)
        {
            // Deleting an unknown id throws instead of succeeding silently.
            var schedule = await _repository.FindAsync(id, cancellationToken);

            if (schedule == null)
            {
                throw new EntityNotFoundException($"There is no schedule with id {id}");
            }

            _repository.Delete(schedule);
            await _repository.UnitOfWork.SaveEntitiesAsync(cancellationToken);
            // The returned object is the schedule as it was loaded before deletion.
            return schedule;
        }
    }
}
