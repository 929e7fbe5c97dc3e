using System;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.OSSSO.Domain.AggregatesModel;

namespace Ixdalin.OSSSO.Domain.Services.Licenses
{
    public interface ILicenseService
    {
        /// <summary>
        /// True when the licence leaves room for the given number of new doors; creating none is
        /// always allowed.
        /// </summary>
        Task<bool> IsCreationOfDoorsAllowedAsync(int numberOfDoors, CancellationToken cancellationToken);

        Task<LicenseValues> GetLicenseValuesAsync(CancellationToken cancellationToken);
    }

    /// <summary>
    /// Asks the licence service how many doors are licensed.
    /// </summary>
    public interface ILicenseProvider
    {
        Task<int> GetLicensedDoorsAsync(CancellationToken cancellationToken);
    }

    public class LicenseValues
    {
        public int LicensedDoors { get; set; }

        public int DoorsInUse { get; set; }
    }

    public class LicenseService : ILicenseService
    {
        private readonly ILicenseProvider _licenseProvider;
        private readonly IDoorRepository _doorRepository;

        public LicenseService(ILicenseProvider licenseProvider, IDoorRepository doorRepository)
        {
            _licenseProvider = licenseProvider ?? throw new ArgumentNullException(nameof(licenseProvider));
            _doorRepository = doorRepository ?? throw new ArgumentNullException(nameof(doorRepository));
        }

        public async Task<bool> IsCreationOfDoorsAllowedAsync(int numberOfDoors, CancellationToken cancellationToken)
        {
            if (numberOfDoors <= 0)
            {
                return true;
            }

            var values = await GetLicenseValuesAsync(cancellationToken).ConfigureAwait(false);
            return values.DoorsInUse + numberOfDoors <= values.LicensedDoors;
        }

        public async Task<LicenseValues> GetLicenseValuesAsync(CancellationToken cancellationToken)
        {
            var licensedDoors = await _licenseProvider.GetLicensedDoorsAsync(cancellationToken).ConfigureAwait(false);
            var doors = await _doorRepository.QueryAsync((Guid?)null, cancellationToken).ConfigureAwait(false);

            return new LicenseValues { LicensedDoors = licensedDoors, DoorsInUse = doors.Count };
        }
    }
}
