using System;

namespace Ixdalin.OSSSO.OSDPForOSS.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// "0A1B" gives { 0x0A, 0x1B }; throws FormatException for an odd length or a non-hex digit.
        /// </summary>
        public static byte[] HexStringToByteArray(this string hex) => Convert.FromHexString(hex);
    }
}
