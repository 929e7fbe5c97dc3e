/*
 * Paged query base: optional start cursor, page limit defaulting to 100.
 */
namespace Ixdalin.OSSSO.Application.Queries.Models
{
    internal abstract class DomainPagedQuery : DomainQuery
    {
        public long? Cursor { get; set; }
        public int Limit { get; set; } = 100;
    }
}
