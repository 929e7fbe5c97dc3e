/*
 * Paged result base carrying the next page's cursor, or null.
 */
namespace Ixdalin.OSSSO.Application.Queries.Models
{
    internal class DomainPagedResponse
    {
        public long? NextCursor { get; set; }
    }
}
