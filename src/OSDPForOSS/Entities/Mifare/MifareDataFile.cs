/*
 * Holds the content of the card's data file; MifareCardData serializes it and writes null lists as
 * empty.
 */
using System;
using System.Collections.Generic;

namespace Ixdalin.OSSSO.OSDPForOSS.Entities.Mifare
{
    public class MifareDataFile
    {
        public DateTime Validity { get; set; }

        public int SiteId { get; set; }

        public List<DayTimeSchedule> DayTimeSchedules { get; set; }

        public List<DoorInfo> DoorInfos { get; set; }
    }
}
