using System;
using System.Linq;

namespace Ixdalin.OSSSO.OSDPForOSS.Entities
{
    /// <summary>
    /// One schedule on the card: a fixed number of week models (days), each with a fixed number of
    /// time periods.
    /// </summary>
    public class DayTimeSchedule
    {
        public DayTimeSchedule(int numberOfWeekModels, int numberOfTimePeriods)
        {
            DaySchedules = Enumerable.Range(0, numberOfWeekModels).Select(_ => new DaySchedule(numberOfTimePeriods)).ToArray();
        }

        public DaySchedule[] DaySchedules { get; }
    }

    public class DaySchedule
    {
        public DaySchedule(int numberOfTimePeriods)
        {
            TimePeriods = Enumerable.Range(0, numberOfTimePeriods).Select(_ => new TimePeriod()).ToArray();
        }

        public bool Monday { get; set; }
        public bool Tuesday { get; set; }
        public bool Wednesday { get; set; }
        public bool Thursday { get; set; }
        public bool Friday { get; set; }
        public bool Saturday { get; set; }
        public bool Sunday { get; set; }

        public TimePeriod[] TimePeriods { get; }
    }

    public class TimePeriod
    {
        /// <summary>
        /// Time of day.
        /// </summary>
        public TimeSpan ValidFrom { get; set; }

        /// <summary>
        /// Time of day.
        /// </summary>
        public TimeSpan ValidUntil { get; set; }
    }
}
