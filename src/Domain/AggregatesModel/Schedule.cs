using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Ixdalin.OSSSO.Domain.AggregatesModel
{
    /// <summary>
    /// When an authorized door opens: week models of days, each with time periods.
    /// </summary>
    public class Schedule
    {
        public Guid Id { get; set; }

        public List<ScheduleWeekModel> WeekModels { get; set; } = new List<ScheduleWeekModel>();
    }

    public class ScheduleWeekModel
    {
        public WeekDays DaysOfWeek { get; set; }

        public List<ScheduleTimePeriod> TimePeriods { get; set; } = new List<ScheduleTimePeriod>();
    }

    public class ScheduleTimePeriod
    {
        /// <summary>
        /// Time of day.
        /// </summary>
        public TimeSpan From { get; set; }

        /// <summary>
        /// Time of day.
        /// </summary>
        public TimeSpan To { get; set; }
    }

    [Flags]
    public enum WeekDays
    {
        None = 0,
        Monday = 1,
        Tuesday = 2,
        Wednesday = 4,
        Thursday = 8,
        Friday = 16,
        Saturday = 32,
        Sunday = 64,
    }

    public interface IScheduleRepository : Common.IRepository
    {
        /// <summary>
        /// Null id: all schedules.
        /// </summary>
        Task<List<Schedule>> QueryAsync(Guid? id, CancellationToken cancellationToken);

        /// <summary>
        /// Exactly the schedules with the given ids.
        /// </summary>
        Task<List<Schedule>> QueryAsync(IEnumerable<Guid> ids, CancellationToken cancellationToken);

        Task<Schedule> FindAsync(Guid id, CancellationToken cancellationToken);

        Schedule Add(Schedule schedule);

        void Update(Schedule schedule);

        void Delete(Schedule schedule);
    }
}
