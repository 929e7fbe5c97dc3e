/*
 * Turns a credential holder's authorizations into the door entries and day-time schedule tables
 * written to a card, and counts door entries. ConvertAuthorization removes duplicate schedules by
 * their content key and gives each door entry a one-based position in that list, with 0 meaning no
 * schedule. It then merges equal entries and converts the same list, in the same order, into
 * DayTimeSchedule objects, so schedule byte n on an entry refers to element n-1 of the returned
 * schedules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixdalin.OSSSO.Domain.AggregatesModel;
using Ixdalin.OSSSO.OSDPForOSS.Entities;
using Ixdalin.OSSSO.OSDPForOSS.Enumerations;

namespace Ixdalin.OSSSO.Application.Converters
{
    public static class AuthorizationConverter
    {
        /// <summary>
        /// Counts entries after the full conversion, so duplicates merged by CondenseDoorInfos
        /// count once; extended time is passed as false because unlock time is not part of the
        /// merge key and cannot change the count.
        /// </summary>
        public static int GetNumberOfDoorInfo(CredentialHolderAuthorization credentialHolderAuthorization)
        {
            var (doorInfos, _) = ConvertAuthorization(credentialHolderAuthorization, false);
            return doorInfos.Count;
        }

        /// <summary>
        /// Raw count that sums the door and door-group references of every authorization with no
        /// merging and no skipping of null doors, so it can exceed the converted count. Example:
        /// two authorizations that each list door 5 and one group give 4.
        /// </summary>
        public static int GetNumberOfDoorInfo(this IReadOnlyList<Authorization> authorizations)
        {
            if (authorizations == null)
                throw new ArgumentNullException("The list of authorizations must not be null.");

            return authorizations.Sum(a => a.Doors.Count + a.DoorGroups.Count);
        }

        public static int GetNumberOfDoorInfo(Authorization authorization)
        {
            if (authorization == null)
                throw new ArgumentNullException("The authorization must not be null.");

            var list = new List<Authorization>();
            list.Add(authorization);
            return GetNumberOfDoorInfo(list);
        }

        public static (List<DoorInfo> doorInfos, List<DayTimeSchedule> dayTimeSchedules) ConvertAuthorization
            (CredentialHolderAuthorization credentialHolderAuthorization, bool useExtendedTime)
        {
            if (credentialHolderAuthorization == null)
                throw new ArgumentNullException(nameof(credentialHolderAuthorization));
            var privilegesAuthorizations = credentialHolderAuthorization.Authorizations;
            var doors = privilegesAuthorizations.SelectMany(x => x.Doors);
            var doorGroups = privilegesAuthorizations.SelectMany(x => x.DoorGroups);
            var dayTimeSchedules = new List<DayTimeSchedule>();
            var doorInfos = new List<DoorInfo>();

            var authorizedDoors = doors as AuthorizedDoor[] ?? doors.ToArray();
            var authorizedDoorGroups = doorGroups as AuthorizedDoorGroup[] ?? doorGroups.ToArray();
            // With no doors and no groups, both lists come back empty and no schedule work is
            // done.
            if (authorizedDoors.Length == 0 && authorizedDoorGroups.Length == 0)
                return (doorInfos, dayTimeSchedules);

            // Door schedules come first, then group schedules; null schedules are dropped here and
            // later map to position 0.
            var scheduleList = authorizedDoors.Select(x => x.Schedule)
                .Concat(authorizedDoorGroups.Select(x => x.Schedule))
                .Where(x => x != null).ToList();

            // Keeps the first schedule seen for each content key. Example: doors with schedules A
            // and A2 of identical content plus a group with B leave [A, B]; the A2 door then gets
            // byte 1 and the group byte 2.
            scheduleList = GetScheduleByKey(scheduleList).Values.ToList();

            // Doors or groups whose reference is null are skipped; these queries are lazy and run
            // when AddRange enumerates them.
            var privilegesDoorInfo = authorizedDoors.Where(x => x.Door != null)
                .Select(door => CreateDoorInfo(scheduleList, door.Door.OssSoId, false, door.IsToggleEnabled,
                    useExtendedTime, door.Schedule));

            var privilegesDoorGroupInfo = authorizedDoorGroups.Where(x => x.DoorGroup != null)
                .Select(doorGroup => CreateDoorInfo(scheduleList, doorGroup.DoorGroup.OssSoId, true,
                    doorGroup.IsToggleEnabled, useExtendedTime, doorGroup.Schedule));

            doorInfos.AddRange(privilegesDoorInfo);
            doorInfos.AddRange(privilegesDoorGroupInfo);
            doorInfos = CondenseDoorInfos(doorInfos);

            dayTimeSchedules = ConvertDayTimeSchedules(scheduleList);
            return (doorInfos, dayTimeSchedules);
        }

        /// <summary>
        /// Merges entries that share id, group flag and schedule byte into one; the merged entry
        /// toggles if any source did and uses extended unlock time if any source did. Example: door
        /// 5 listed twice with schedule 1, once with toggle on, becomes one entry with toggle on.
        /// </summary>
        private static List<DoorInfo> CondenseDoorInfos(IEnumerable<DoorInfo> doorInfos)
        {
            return doorInfos
                .GroupBy(x => new
                {
                    x.DoorOrGroupId,
                    x.IsDoorGroup,
                    x.DayTimeSchedule
                })
                .Select(grouping => new DoorInfo
                {
                    DoorOrGroupId = grouping.Key.DoorOrGroupId,
                    IsDoorGroup = grouping.Key.IsDoorGroup,
                    DayTimeSchedule = grouping.Key.DayTimeSchedule,
                    ToggleDoor = grouping.Any(doorInfoGroup => doorInfoGroup.ToggleDoor),
                    UnlockTime = grouping.Any(doorInfoGroup => doorInfoGroup.UnlockTime == UnlockTime.Extended)
                        ? UnlockTime.Extended
                        : UnlockTime.Standard
                })
                .ToList();
        }

        /// <summary>
        /// All entries from one conversion get the same unlock time, chosen by the extended-time
        /// flag.
        /// </summary>
        private static DoorInfo CreateDoorInfo(List<Schedule> allSchedules, ushort ossSoId, bool isDoorGroup, bool toggle,
            bool extendedTime, Schedule schedule)
        {
            var dayTimeScheduleByte = GetScheduleIndex(allSchedules, schedule);

            return new DoorInfo
            {
                DoorOrGroupId = ossSoId,
                IsDoorGroup = isDoorGroup,
                ToggleDoor = toggle,
                UnlockTime = extendedTime ? UnlockTime.Extended : UnlockTime.Standard,
                DayTimeSchedule = dayTimeScheduleByte
            };
        }

        /// <summary>
        /// Converts the schedules to a dictionary with the information what schedule has
        /// what value assigned. This is determined by the enumeration of the list as the index
        /// determines what value is assigned to the DataFile later.
        /// </summary>
        private static Dictionary<string, Schedule> GetScheduleByKey(List<Schedule> scheduleList)
        {
            var keyValues = new Dictionary<string, Schedule>();
            foreach (var schedule in scheduleList)
            {
                var key = GetScheduleKey(schedule);

                if (!keyValues.ContainsKey(key)) keyValues.Add(key, schedule);
            }

            return keyValues;
        }

        /// <summary>
        /// For each week model, ordered by its days value, the key gets one days_from_to segment
        /// per time period, so schedules with equal periods match even when their week models are
        /// listed in another order; a week model without periods adds nothing.
        /// </summary>
        private static string GetScheduleKey(Schedule schedule)
        {
            var key = new System.Text.StringBuilder();

            var weekModels = schedule.WeekModels.OrderBy(x => x.DaysOfWeek);
            foreach (var scheduleWeekModel in weekModels)
            {
                foreach (var scheduleTimePeriod in scheduleWeekModel.TimePeriods)
                {
                    key.Append(scheduleWeekModel.DaysOfWeek).Append('_').Append(scheduleTimePeriod.From).Append('_')
                        .Append(scheduleTimePeriod.To);
                }
            }

            return key.ToString();
        }

        /// <summary>
        /// Returns 0 for a null schedule or one whose key is not in the list, otherwise the
        /// one-based position of the matching entry, since 0 is reserved for always open. The
        /// lookup dictionary is rebuilt on each call, and the byte cast keeps only the low eight
        /// bits.
        /// </summary>
        private static byte GetScheduleIndex(List<Schedule> listOfSchedules, Schedule schedule)
        {
            byte dayTimeScheduleByte = 0;

            if (schedule != null)
            {
                var key = GetScheduleKey(schedule);
                var keyValues = GetScheduleByKey(listOfSchedules);
                if (keyValues.TryGetValue(key, out var matchingSchedule))
                {
                    var index = listOfSchedules.IndexOf(matchingSchedule);
                    dayTimeScheduleByte = (byte)(index + 1); //+1 because 0 =>always open
                }
            }

            return dayTimeScheduleByte;
        }

        private static List<DayTimeSchedule> ConvertDayTimeSchedules(List<Schedule> schedules)
        {
            var dayTimeSchedules = new List<DayTimeSchedule>();
            if (schedules.Count <= 0)
                return dayTimeSchedules;

            // Every DayTimeSchedule is sized with the largest week-model and time-period counts
            // across all schedules, so all share one shape and shorter schedules leave trailing
            // slots as constructed.
            var numberOfWeekModels = schedules.Max(x => x.WeekModels.Count);
            // The nullable cast makes Max return null instead of throwing for a schedule with no
            // week models; if no schedule has any, the count falls back to 0.
            var numberOfTimePeriods = schedules.Max(x => x.WeekModels.Max(wm => (int?)wm.TimePeriods.Count))
                .GetValueOrDefault();

            foreach (var schedule in schedules)
            {
                var daySchedule = new DayTimeSchedule(numberOfWeekModels, numberOfTimePeriods);
                for (var indexWeekModel = 0; indexWeekModel < schedule.WeekModels.Count; indexWeekModel++)
                {
                    var weekModel = schedule.WeekModels[indexWeekModel];
                    var scheduledDay = daySchedule.DaySchedules[indexWeekModel];

                    // Bit 0 of DaysOfWeek is Monday, up to bit 6 for Sunday. Example: 0b0011111
                    // sets Monday to Friday and leaves Saturday and Sunday false.
                    scheduledDay.Monday = ((int)weekModel.DaysOfWeek & 0b0000001) == 0b0000001;
                    scheduledDay.Tuesday = ((int)weekModel.DaysOfWeek & 0b0000010) == 0b0000010;
                    scheduledDay.Wednesday = ((int)weekModel.DaysOfWeek & 0b0000100) == 0b0000100;
                    scheduledDay.Thursday = ((int)weekModel.DaysOfWeek & 0b0001000) == 0b0001000;
                    scheduledDay.Friday = ((int)weekModel.DaysOfWeek & 0b0010000) == 0b0010000;
                    scheduledDay.Saturday = ((int)weekModel.DaysOfWeek & 0b0100000) == 0b0100000;
                    scheduledDay.Sunday = ((int)weekModel.DaysOfWeek & 0b1000000) == 0b1000000;

                    for (var indexTimeModel = 0; indexTimeModel < weekModel.TimePeriods.Count; indexTimeModel++)
                    {
                        var timePeriod = weekModel.TimePeriods[indexTimeModel];
                        scheduledDay.TimePeriods[indexTimeModel].ValidFrom = timePeriod.From;
                        scheduledDay.TimePeriods[indexTimeModel].ValidUntil = timePeriod.To;
                    }
                }

                dayTimeSchedules.Add(daySchedule);
            }

            return dayTimeSchedules;
        }
    }
}
