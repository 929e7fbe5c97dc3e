using System;
using System.Collections.Generic;

namespace Ixdalin.OSSSO.Models.Import
{
    /// <summary>
    /// Holds a parsed configuration file as read, before validation. Every field may be null, and
    /// the door list is kept as passed in without copying.
    /// </summary>
    public class ImportParsedConfiguration
    {
        /// <summary>
        /// Nothing is checked here, so a null door list is stored as null.
        /// </summary>
        public ImportParsedConfiguration(string configName, DateTimeOffset? creationTime, string version, List<ImportParsedDoor> doors)
        {
            ConfigName = configName;
            CreationTime = creationTime;
            Version = version;
            Doors = doors;
        }   
        /// <summary>
        /// The Name of the Config.
        /// </summary>
        public string ConfigName { get; }
        /// <summary>
        /// The CreationTime of the Config.
        /// </summary>
        public DateTimeOffset? CreationTime { get; }
        /// <summary>
        /// The Version for the Config.
        /// </summary>
        public string Version { get; }
        /// <summary>
        /// Parsed Doors.
        /// </summary>
        public List<ImportParsedDoor> Doors { get; }
        }
}
