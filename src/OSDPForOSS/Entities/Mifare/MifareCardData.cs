using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ixdalin.OSSSO.OSDPForOSS.Enumerations;

namespace Ixdalin.OSSSO.OSDPForOSS.Entities.Mifare
{
    /// <summary>
    /// The info file and the data file written onto a Mifare card, as fixed-size byte arrays.
    /// </summary>
    public class MifareCardData
    {
        public const int InfoFileSize = 16;
        public const int DataFileHeaderSize = 10;
        public const int DoorEntrySize = 3;

        public MifareInfoFile InfoFileData { get; set; }

        public MifareDataFile DataFile { get; set; }

        /// <summary>
        /// The 16-byte info file; throws InvalidOperationException for a credential id over 15 bytes.
        /// </summary>
        public byte[] GetAdjustedInfoFileData()
        {
            var credentialId = InfoFileData?.CredentialId ?? Array.Empty<byte>();
            if (credentialId.Length > InfoFileSize - 1)
            {
                throw new InvalidOperationException($"The credential id has {credentialId.Length} bytes, at most {InfoFileSize - 1} fit");
            }

            var file = new byte[InfoFileSize];
            file[0] = (byte)credentialId.Length;    // [0] credential id length n
            credentialId.CopyTo(file, 1);           // [1..n] credential id, the rest stays 0
            return file;
        }

        /// <summary>
        /// The data file, exactly <paramref name="size"/> bytes and zero padded; throws
        /// InvalidOperationException when the content does not fit or a value is out of range.
        /// </summary>
        public byte[] GetAdjustedDataFileData(int size)
        {
            if (DataFile == null)
            {
                throw new InvalidOperationException("No data file");
            }

            var schedules = DataFile.DayTimeSchedules ?? new List<DayTimeSchedule>();
            var doors = DataFile.DoorInfos ?? new List<DoorInfo>();
            var weekModels = schedules.Count == 0 ? 0 : schedules[0].DaySchedules.Length;
            var periods = weekModels == 0 ? 0 : schedules[0].DaySchedules[0].TimePeriods.Length;
            if (schedules.Any(s => s.DaySchedules.Length != weekModels || s.DaySchedules.Any(d => d.TimePeriods.Length != periods)))
            {
                throw new InvalidOperationException("All day time schedules must have the same number of week models and time periods");
            }

            var length = DataFileHeaderSize + schedules.Count * weekModels * (1 + 4 * periods) + doors.Count * DoorEntrySize;
            if (length > size)
            {
                throw new InvalidOperationException($"The data file needs {length} bytes, only {size} fit");
            }

            var file = new byte[size];
            using var writer = new BinaryWriter(new MemoryStream(file));

            // Header, 10 bytes; BinaryWriter writes little-endian.
            writer.Write(ToUnixSeconds(DataFile.Validity));             // [0..3] validity, Unix seconds UTC, UInt32, 0 before 1970
            writer.Write(ToUInt16(DataFile.SiteId, "site id"));         // [4..5] site id, UInt16
            writer.Write(ToByte(schedules.Count, "day time schedules")); // [6] S, day time schedules
            writer.Write(ToByte(weekModels, "week models"));            // [7] W, week models per schedule
            writer.Write(ToByte(periods, "time periods"));              // [8] P, time periods per week model
            writer.Write(ToByte(doors.Count, "door entries"));          // [9] D, door entries

            // S x W blocks: day mask (bit0 Monday .. bit6 Sunday), then P x (UInt16 from, UInt16 until),
            // both in minutes of the day.
            foreach (var day in schedules.SelectMany(s => s.DaySchedules))
            {
                writer.Write(GetDayMask(day));
                foreach (var period in day.TimePeriods)
                {
                    writer.Write(ToUInt16((int)period.ValidFrom.TotalMinutes, "time period start"));
                    writer.Write(ToUInt16((int)period.ValidUntil.TotalMinutes, "time period end"));
                }
            }

            // D x 3 bytes: UInt16 door or group id, flags: bit0 door group, bit1 toggle,
            // bit2 extended unlock time, bits 4..7 day time schedule index.
            foreach (var door in doors)
            {
                if (door.DayTimeSchedule > 15)
                {
                    throw new InvalidOperationException($"Day time schedule index {door.DayTimeSchedule} is over 15");
                }

                writer.Write(door.DoorOrGroupId);
                writer.Write((byte)((door.IsDoorGroup ? 0x01 : 0) | (door.ToggleDoor ? 0x02 : 0) |
                    (door.UnlockTime == UnlockTime.Extended ? 0x04 : 0) | door.DayTimeSchedule << 4));
            }

            return file;
        }

        private static byte GetDayMask(DaySchedule day) =>
            (byte)((day.Monday ? 0x01 : 0) | (day.Tuesday ? 0x02 : 0) | (day.Wednesday ? 0x04 : 0) | (day.Thursday ? 0x08 : 0) |
                (day.Friday ? 0x10 : 0) | (day.Saturday ? 0x20 : 0) | (day.Sunday ? 0x40 : 0));

        private static uint ToUnixSeconds(DateTime time) =>
            (uint)Math.Clamp(Math.Floor((time.ToUniversalTime() - DateTime.UnixEpoch).TotalSeconds), 0, uint.MaxValue);

        private static ushort ToUInt16(int value, string name) =>
            value is >= 0 and <= ushort.MaxValue ? (ushort)value : throw new InvalidOperationException($"The {name} {value} is outside 0..65535");

        private static byte ToByte(int value, string name) =>
            value <= byte.MaxValue ? (byte)value : throw new InvalidOperationException($"{value} {name} are more than 255");
    }
}
