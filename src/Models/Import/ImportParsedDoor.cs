using System.Collections.Generic;

namespace Ixdalin.OSSSO.Models.Import
{
    /// <summary>
    /// Holds one door as parsed. Nullable values mean the field was missing from the source, and
    /// nothing here checks that they are present or in range.
    /// </summary>
    public class ImportParsedDoor
    {
        /// <summary>
        /// The group id list is stored by reference, so changes the caller makes to it later show
        /// up here.
        /// </summary>
        public ImportParsedDoor(int? id, int? siteId, string name, string description, int? defaultUnlockTime, int? extendedUnlockTime, List<int> doorGroupIds)
        {
            Id = id;
            SiteId = siteId;
            Name = name;
            Description = description;
            DefaultUnlockTime = defaultUnlockTime;
            ExtendedUnlockTime = extendedUnlockTime;
            DoorGroupIds = doorGroupIds;
        }

        /// <summary>
        /// The Id of the Door.
        /// </summary>
        public int? Id { get; }
        /// <summary>
        /// The Id of the Site that the Door is a part of.
        /// </summary>
        public int? SiteId { get; }
        /// <summary>
        /// The name of the Door.
        /// </summary>
        public string Name { get; }
        /// <summary>
        /// The Description of the Door.
        /// </summary>
        public string Description { get; }
        /// <summary>
        /// The default unlock time of the Door.
        /// </summary>
        public int? DefaultUnlockTime { get; }
        /// <summary>
        /// The extended unlock time of the Door.
        /// </summary>
        public int? ExtendedUnlockTime { get; }
        /// <summary>
        /// The DoorGroups Ids that the Door has.
        /// </summary>
        public List<int> DoorGroupIds { get; }
    }
  
}
