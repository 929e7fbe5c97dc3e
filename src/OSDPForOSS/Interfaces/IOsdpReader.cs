using System;
using Ixdalin.OSSSO.OSDPForOSS.Entities;

namespace Ixdalin.OSSSO.OSDPForOSS.Interfaces
{
    /// <summary>
    /// A control panel's link to one OSDP reader; it keeps reconnecting until disposed.
    /// </summary>
    public interface IOsdpReader : IAsyncDisposable
    {
        void StartConnection();

        /// <summary>
        /// Sends the card key and application id to the reader, now or as soon as it is connected.
        /// </summary>
        void UpdateReaderConfiguration(ReaderConfiguration configuration);
    }
}
