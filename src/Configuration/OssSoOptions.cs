namespace Ixdalin.OSSSO.Configuration
{
    public class OssSoOptions
    {
        public string ConnectionString { get; set; }

        /// <summary>
        /// Flag read by other parts of the service; nothing in this class acts on it.
        /// </summary>
        public bool EnableLocalDevelopment { get; set; }
    }
}
