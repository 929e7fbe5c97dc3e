using Ixdalin.OSSSO.Domain.AggregatesModel;
using System.Collections.Generic;

namespace Ixdalin.OSSSO.Models.Import
{
     /// <summary>
     /// Success depends only on Errors; doors and groups may be filled even when the import failed.
     /// </summary>
     public class ImportResult
    {
        /// <summary> 
        /// Is <c>true</c> if and only if there are no <see cref="Errors"/> and the import was a success.
        /// </summary>
        public bool Success => Errors.Count == 0;
        /// <summary>
        /// A list of <see cref="ImportError"/> which occurred.
        /// </summary>
        public List<ImportError> Errors { get; } = new List<ImportError>();

        /// <summary>
        /// Doors On the Config File.
        /// </summary> 
        public List<Door> Doors { get; } = new List<Door>();
        /// <summary>
        /// Door Groups, where the doors belong. On the Config File.
        /// </summary>
        public List<DoorGroup> DoorGroups { get; } = new List<DoorGroup>();
  }
}
