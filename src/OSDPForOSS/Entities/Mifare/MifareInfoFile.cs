/*
 * Holds the credential id that MifareCardData writes, length-prefixed, into the 16-byte info file.
 */
namespace Ixdalin.OSSSO.OSDPForOSS.Entities.Mifare
{
    public class MifareInfoFile
    {
        public byte[] CredentialId { get; set; }
    }
}
