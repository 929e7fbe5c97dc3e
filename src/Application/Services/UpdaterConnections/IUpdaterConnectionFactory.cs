/*
 * Declares how an UpdateReaderConnection is built from an endpoint, an initialization flag and a
 * secure-channel key.
 */
using System.Net;

namespace Ixdalin.OSSSO.Application.Services.UpdaterConnections
{
    public interface IUpdaterConnectionFactory
    {
        UpdateReaderConnection Create(IPEndPoint endPoint, bool isInitialized, byte[] secureChannelKey);
    }
}
