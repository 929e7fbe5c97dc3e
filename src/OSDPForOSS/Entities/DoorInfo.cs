using Ixdalin.OSSSO.OSDPForOSS.Enumerations;

namespace Ixdalin.OSSSO.OSDPForOSS.Entities
{
    public class DoorInfo
    {
        public ushort DoorOrGroupId { get; set; }

        public bool IsDoorGroup { get; set; }

        public bool ToggleDoor { get; set; }

        public UnlockTime UnlockTime { get; set; }

        /// <summary>
        /// 0 means no schedule (always); n means the n-th day time schedule on the card.
        /// </summary>
        public byte DayTimeSchedule { get; set; }
    }
}
