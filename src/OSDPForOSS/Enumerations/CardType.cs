/*
 * Card type byte written first in the write-card command data.
 */
namespace Ixdalin.OSSSO.OSDPForOSS.Enumerations
{
    public enum CardType
    {
        Mifare = 1,
    }
}
