/*
 * Gets the number of licensed doors by sending an empty ILicenseRequest over the bus and reading
 * LicensedDoors from the ILicenseResponse.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.MessageBroker.Contracts.RequestResponse.Licenses;
using Ixdalin.OSSSO.Domain.Services.Licenses;
using MassTransit;

namespace Ixdalin.OSSSO.Infrastructure.Services
{
    /// <summary>
    /// Asks the licence service on the bus.
    /// </summary>
    public class LicenseProvider : ILicenseProvider
    {
        private readonly IRequestClient<ILicenseRequest> _client;

        public LicenseProvider(IRequestClient<ILicenseRequest> client)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
        }

        public async Task<int> GetLicensedDoorsAsync(CancellationToken cancellationToken)
        {
            // The request carries no fields; the returned count is passed on as it is.
            var response = await _client.GetResponse<ILicenseResponse>(new { }, cancellationToken).ConfigureAwait(false);
            return response.Message.LicensedDoors;
        }
    }
}
