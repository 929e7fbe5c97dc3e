/*
 * Lists the kinds of import error, each paired with human-readable text in its Description
 * attribute.
 */
using System.ComponentModel;

namespace Ixdalin.OSSSO.Models.Import
{
    public enum ImportErrorType
    {
        /// <summary>
        /// Zero is the default for an unassigned enum value, so an uninitialized ImportErrorType
        /// reads as Unknown.
        /// </summary>
        [Description("Unknown error.")]
        Unknown = 0,

        [Description("Missing value.")]
        Missing = 1,

        [Description("Invalid value.")]
        InvalidValue = 2,

        [Description("Invalid XML.")]
        InvalidXml = 3,

        [Description("Duplicate Door IDs.")]
        DoorIdDuplicates = 4,

        [Description("Specified Site not found.")]
        SiteNotFound = 5,
    }
}
