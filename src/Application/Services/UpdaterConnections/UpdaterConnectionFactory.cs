/*
 * Creates UpdateReaderConnection objects through a delegate given at construction, after refusing
 * a null endpoint or secure channel key. The delegate takes only the endpoint, flag and key, so it
 * must supply the reader factory and logger that the connection constructor also needs.
 */
using System;
using System.Net;
using Ixdalin.OSSSO.Domain.AggregatesModel;
using Ixdalin.OSSSO.OSDPForOSS.OSDP;
using Microsoft.Extensions.Logging;

namespace Ixdalin.OSSSO.Application.Services.UpdaterConnections
{
    public class UpdaterConnectionFactory : IUpdaterConnectionFactory
    {
        private readonly Func<IPEndPoint, bool, byte[], UpdateReaderConnection> _connectionFactory;

        public UpdaterConnectionFactory(Func<IPEndPoint, bool, byte[], UpdateReaderConnection> connectionFactory)
        {
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
        }

        public UpdateReaderConnection Create(IPEndPoint endPoint, bool isInitialized, byte[] secureChannelKey)
        {
            if (endPoint == null)
            {
                throw new ArgumentNullException(nameof(endPoint));
            }
            
            // The connection constructor does not check the key, so this check is what ensures
            // every connection built through this factory has one.
            if (secureChannelKey == null)
            {
                throw new ArgumentNullException(nameof(secureChannelKey));
            }

            return _connectionFactory.Invoke(endPoint, isInitialized, secureChannelKey);
        }
    }
}
