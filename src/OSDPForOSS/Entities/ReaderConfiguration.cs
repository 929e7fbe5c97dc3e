namespace Ixdalin.OSSSO.OSDPForOSS.Entities
{
    public class ReaderConfiguration
    {
        public ReaderConfiguration(string key, byte[] reversedApplicationId)
        {
            Key = key;
            ReversedApplicationId = reversedApplicationId;
        }

        /// <summary>
        /// The card read/write key as a hex string.
        /// </summary>
        public string Key { get; }

        /// <summary>
        /// The card application id, least significant byte first.
        /// </summary>
        public byte[] ReversedApplicationId { get; }
    }
}
