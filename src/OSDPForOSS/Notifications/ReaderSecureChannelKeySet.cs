using System.Net;
using MediatR;

namespace Ixdalin.OSSSO.OSDPForOSS.Notifications
{
    /// <summary>
    /// Published when a reader has acknowledged its secure channel key.
    /// </summary>
    public class ReaderSecureChannelKeySet : INotification
    {
        public ReaderSecureChannelKeySet(IPEndPoint endPoint)
        {
            EndPoint = endPoint;
        }

        public IPEndPoint EndPoint { get; }
    }
}
