namespace Ixdalin.OSSSO.Models
{
    /// <summary>
    /// Object that defines the response parameter when paging.
    /// </summary>
    public class PagedResponse
    {
        /// <summary>
        /// Cursor to be used to fetch next items after applied filters.
        /// </summary>
        public string NextCursor { get; set; }
    }
}
