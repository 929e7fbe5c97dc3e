/*
 * Wraps one OSDP reader on an updater at a given IP endpoint. The constructor builds a
 * ReaderConnectionContext and gets the reader from IOsdpReaderFactory. ConnectAsync starts the
 * reader, UpdateCardTechnologyDetails sends it the card key and application id, and Dispose shuts
 * it down. EndPoint is kept so that owners can tell whether an updater's address has changed.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Ixdalin.OSSSO.Domain.AggregatesModel;
using Ixdalin.OSSSO.OSDPForOSS.Entities;
using Ixdalin.OSSSO.OSDPForOSS.Interfaces;
using Ixdalin.OSSSO.OSDPForOSS.OSDP;
using Microsoft.Extensions.Logging;

namespace Ixdalin.OSSSO.Application.Services.UpdaterConnections
{
    public class UpdateReaderConnection : IDisposable
    {
        /// <summary>
        /// Fixed baud rate used for every reader context this class creates.
        /// </summary>
        private const int BaudRate = 9600;
        private readonly IOsdpReader _osdpReader;
        private readonly ILogger<UpdateReaderConnection> _logger;

        /// <summary>
        /// isInitialized and secureChannelKey go into the reader context without checks; only the
        /// factory, endpoint and logger are checked for null.
        /// </summary>
        public UpdateReaderConnection(IPEndPoint endPoint, bool isInitialized, byte[] secureChannelKey, 
            IOsdpReaderFactory readerFactory, ILogger<UpdateReaderConnection> logger)
        {
            if (readerFactory == null)
            {
                throw new ArgumentNullException(nameof(readerFactory));
            }

            EndPoint = endPoint ?? throw new ArgumentNullException(nameof(endPoint));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            
            // Always "sender" aka. OSS-SO
            
            const byte addressOfCurrentApplication = 1;

            var readerContext = new ReaderConnectionContext(
                endPoint, BaudRate, addressOfCurrentApplication, isInitialized, secureChannelKey);

            _osdpReader = readerFactory.Create(readerContext);
        }
        
        public IPEndPoint EndPoint { get; }

        /// <summary>
        /// StartConnection is called synchronously and the task returned is already complete, so
        /// awaiting this method does not wait for the reader to finish connecting.
        /// </summary>
        public Task ConnectAsync()
        {
            _logger.LogInformation("Connect reader to {EndPoint}", EndPoint);
            _osdpReader.StartConnection();
            return Task.CompletedTask;
        }

        public void UpdateCardTechnologyDetails(CardTechnologyDetails details)
        {
            if (details == null)
            {
                throw new ArgumentNullException(nameof(details));
            }
            
            _logger.LogDebug("Updating card technology details for updater {EndPoint}...", EndPoint);

            // The configuration is built before the Mifare checks, and those checks only log, so
            // it is sent to the reader even when the application id or key is empty.
            var configuration = new ReaderConfiguration(details.Key, details.GetReversedApplicationId());
            
            if (details.Type == CardTechnologyType.Mifare && string.IsNullOrEmpty(details.ApplicationId))
            {
                _logger.LogError("No application id for Mifare readers");
            }
            
            if (details.Type == CardTechnologyType.Mifare && string.IsNullOrEmpty(details.Key))
            {
                _logger.LogError("No read/write key for Mifare readers");
            }
            
            _osdpReader.UpdateReaderConfiguration(configuration);
        }

        public void Dispose()
        {
            _logger.LogInformation("Dispose reader {EndPoint}", EndPoint);
            // Async disposal is started but not awaited, so Dispose returns before the reader has
            // shut down.
            _ = _osdpReader.DisposeAsync();
        }
    }
}
