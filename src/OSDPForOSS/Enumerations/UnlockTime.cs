/*
 * Extended sets bit 2 of a card door entry's flags; Standard leaves it clear.
 */
namespace Ixdalin.OSSSO.OSDPForOSS.Enumerations
{
    public enum UnlockTime
    {
        Standard = 0,
        Extended = 1,
    }
}
