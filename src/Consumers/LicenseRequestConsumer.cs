/*
 * Replies to a license request with the current license values. Nothing in the request is read
 * beyond its presence. GetLicenseValuesAsync takes only the cancellation token, its result is
 * mapped to OssSoLicenseValues and sent back through RespondAsync. No exception is caught here.
 */
using AutoMapper;
using Ixdalin.MessageBroker.Contracts.Payloads;
using Ixdalin.MessageBroker.Contracts.RequestResponse;
using Ixdalin.MessageBroker.Contracts.RequestResponse.OssSo.Licenses;
using Ixdalin.OSSSO.Domain.Services.Licenses;
using MassTransit;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace Ixdalin.OSSSO.Consumers
{
    public class LicenseRequestConsumer : IConsumer<IOssSoLicenseRequest>
    {
        private readonly ILicenseService _licenseService;
        private readonly IMapper _mapper;
        private readonly ILogger<LicenseRequestConsumer> _logger;

        public LicenseRequestConsumer(
            ILicenseService licenseService,
            IMapper mapper,
            ILogger<LicenseRequestConsumer> logger)
        {
            _licenseService = licenseService ?? throw new ArgumentNullException(nameof(licenseService));
            _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public async Task Consume(ConsumeContext<IOssSoLicenseRequest> context)
        {
            // A null context also leads to the warning path, and no reply is sent.
            var request = context?.Message;

            if (request is null)
            {
                _logger.LogWarning("{RequestType} message is empty", nameof(IOssSoLicenseRequest));
                return;
            }

            // Every non-null request gets the same kind of reply, since the service call does not
            // depend on the message.
            var licenseValues = await _licenseService.GetLicenseValuesAsync(context.CancellationToken);
            var payload = _mapper.Map<OssSoLicenseValues>(licenseValues);
            var response = new LicenseResponse(payload);
            await context.RespondAsync(response);
        }

        private class LicenseResponse : IOssSoLicenseResponse
        {
            public LicenseResponse(OssSoLicenseValues licenseValues)
            {
                // A null mapping result throws ArgumentNullException inside Consume, so no reply
                // is sent for it.
                LicenseValues = licenseValues ?? throw new ArgumentNullException(nameof(licenseValues));
            }

            public OssSoLicenseValues LicenseValues { get; }
        }
    }
}
