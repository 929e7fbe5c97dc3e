/*
 * Base query carrying division and domain id filters, both starting as empty arrays rather than
 * null.
 */
using System.Collections.Generic;

namespace Ixdalin.OSSSO.Application.Queries.Models
{
    internal abstract class DomainQuery
    {
        public IReadOnlyList<string> DivisionIds { get; set; } = System.Array.Empty<string>();
        public IReadOnlyList<string> DomainIds { get; set; } = System.Array.Empty<string>();
    }
}
