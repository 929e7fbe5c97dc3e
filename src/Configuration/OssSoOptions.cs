namespace Ixdalin.OSSSO.Configuration
{
    public class OssSoOptions
    {
        public string ConnectionString { get; set; }

        /// <summary>
        /// Keeps the data in the SQLite database of ConnectionString instead of SQL Server.
        /// </summary>
        public bool UseSqlite { get; set; }

        /// <summary>
        /// Flag read by other parts of the service; nothing in this class acts on it.
        /// </summary>
        public bool EnableLocalDevelopment { get; set; }
    }
}
