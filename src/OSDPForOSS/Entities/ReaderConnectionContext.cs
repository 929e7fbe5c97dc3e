/*
 * Holds the values needed to reach one OSDP reader, passed to IOsdpReaderFactory.Create; all are
 * set once in the constructor.
 */
using System.Net;

namespace Ixdalin.OSSSO.OSDPForOSS.Entities
{
    public class ReaderConnectionContext
    {
        public ReaderConnectionContext(IPEndPoint endPoint, int baudRate, byte address, bool isInitialized, byte[] secureChannelKey)
        {
            EndPoint = endPoint;
            BaudRate = baudRate;
            Address = address;
            IsInitialized = isInitialized;
            SecureChannelKey = secureChannelKey;
        }

        public IPEndPoint EndPoint { get; }

        /// <summary>
        /// Baud rate of the serial line behind the updater's TCP end point.
        /// </summary>
        public int BaudRate { get; }

        /// <summary>
        /// OSDP address byte of the reader; OsdpFrame replies carry it with bit 0x80 set.
        /// </summary>
        public byte Address { get; }

        public bool IsInitialized { get; }

        public byte[] SecureChannelKey { get; }
    }
}
