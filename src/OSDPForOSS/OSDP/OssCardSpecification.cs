using Ixdalin.OSSSO.OSDPForOSS.Enumerations;

namespace Ixdalin.OSSSO.OSDPForOSS.OSDP
{
    /// <summary>
    /// What the reader writes onto a presented card.
    /// </summary>
    public class OssCardSpecification
    {
        public CardType CardType { get; set; }

        /// <summary>
        /// Size of the card's data file.
        /// </summary>
        public short NumberOfOssBytes { get; set; }

        public byte[] OssInfo { get; set; }

        public byte[] OssData { get; set; }
    }
}
