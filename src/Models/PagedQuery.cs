namespace Ixdalin.OSSSO.Models
{
    /// <summary>
    /// Object that defines the request parameters when paging.
    /// </summary>
    public class PagedQuery
    {
        /// <summary>
        /// The defines the max number of records to fetch per request.
        /// Default value 100.
        /// </summary>
        public int Limit { get; set; } = 100;
        
        /// <summary>
        /// Cursor to be used proceed to the next batch of records.
        /// Cursor received from BE should be sent by FE in the next request.
        /// </summary>
        public string Cursor { get; set; }
    }
}
