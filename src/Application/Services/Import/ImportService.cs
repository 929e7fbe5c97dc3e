/*
 * Imports a parsed configuration of doors by grouping them per site, checking each site's doors,
 * fetching or creating their door groups, and then creating or updating each door through the
 * repositories. One ImportResult is shared across all sites: it gathers errors for skipped sites
 * and every door and door group that was touched. The license check runs only after every site is
 * processed, using the number of newly added doors. The unit of work is saved only if that check
 * passes.
 */
using System.Linq;
using System.Threading;
using Ixdalin.OSSSO.Domain.Common;
using Microsoft.Extensions.Logging;
using Ixdalin.OSSSO.Domain.Services.Licenses;
using Ixdalin.OSSSO.Models.Import;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Ixdalin.OSSSO.Domain.AggregatesModel;
using Ixdalin.OSSSO.Domain.Exceptions;
using Ixdalin.OSSSO.Domain.Events;

namespace Ixdalin.OSSSO.Application.Services.Import
{
    public class ImportService : IImportService
    {
        private readonly ISiteRepository _siteRepository;
        private readonly IDoorRepository _doorRepository;
        private readonly IDoorGroupRepository _doorGroupRepository;

        private readonly ILicenseService _licenseService;

        private readonly IUnitOfWork _unitOfWork;

        private readonly ILogger<ImportService> _logger;

        /// <summary>
        /// Every dependency is required, and a null argument throws ArgumentNullException.
        /// </summary>
        public ImportService(
            ISiteRepository siteRepository,
            IDoorRepository doorRepository,
            IDoorGroupRepository doorGroupRepository,
            ILicenseService licenseService,
            IUnitOfWork unitOfWork,
            ILogger<ImportService> logger)
        {
            _siteRepository = siteRepository ?? throw new ArgumentNullException(nameof(siteRepository));
            _doorRepository = doorRepository ?? throw new ArgumentNullException(nameof(doorRepository));
            _doorGroupRepository = doorGroupRepository ?? throw new ArgumentNullException(nameof(doorGroupRepository));
            _licenseService = licenseService ?? throw new ArgumentNullException(nameof(licenseService));
            _unitOfWork = unitOfWork ?? throw new ArgumentNullException(nameof(unitOfWork));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public async Task<ImportResult> ImportAsync(
            ImportParsedConfiguration parsedConfiguration,
            CancellationToken cancellationToken)
        {
            if (parsedConfiguration == null)
            {
                throw new ArgumentNullException(nameof(parsedConfiguration));
            }

            var importResult = new ImportResult();

            // Each parsed door is expected to carry a SiteId, because the group key is unwrapped
            // with Value below.
            var doorsBySiteGrouping = parsedConfiguration
                .Doors
                .GroupBy(x => x.SiteId);

            foreach (var doorsBySiteGroup in doorsBySiteGrouping)
            {
                var siteId = doorsBySiteGroup.Key!.Value;

                // Sites are processed one after another and all write into the same importResult,
                // so an error for one site does not stop the others.
                await ProcessDoorsForSiteAsync(doorsBySiteGroup.ToList(), siteId, importResult, cancellationToken);
            }

            // Calculate new doors count importing and check license
            var newAddedDoorsCountToImport = importResult.Doors
                .Count(door => door.DomainEvents.OfType<DoorAddedDomainEvent>().Any());

            // Only doors that raised a DoorAddedDomainEvent are counted. For example, if 5 doors
            // are imported and 3 of them are new, the license service is asked about 3.
            var isCreationOfDoorsAllowed = await _licenseService
                .IsCreationOfDoorsAllowedAsync(newAddedDoorsCountToImport, cancellationToken);

            // This throws before SaveEntitiesAsync, so this call saves none of the staged changes
            // when the license limit is exceeded.
            if (!isCreationOfDoorsAllowed) throw new LicenseExceededException("You are not allowed to create more locks.");

            // One save covers the doors and door groups of every site that was processed.
            await _unitOfWork.SaveEntitiesAsync(cancellationToken);

            return importResult;
        }

        private async Task ProcessDoorsForSiteAsync(
            List<ImportParsedDoor> doorsBySiteGroup,
            int siteId,
            ImportResult importResult,
            CancellationToken cancellationToken)
        {
            _logger.LogDebug("Processing doors for site {SiteId}", siteId);
            // Doors without an Id are ignored here. Ids 1, 2, 2 and null give a group for 2 with a
            // count of 2, so the whole site is rejected.
            var hasDuplicateDoorIds = doorsBySiteGroup
                .Select(x => x.Id)
                .Where(x => x.HasValue)
                .GroupBy(x => x!.Value)
                .Any(x => x.Count() > 1);

            if (hasDuplicateDoorIds)
            {
                // The error records the site id as text, and none of that site's doors or groups
                // are processed.
                importResult.Errors.Add(new ImportError(ImportErrorType.DoorIdDuplicates, siteId.ToString()));
                return;
            }

            var site = await _siteRepository.GetBySiteIdAsync(siteId, cancellationToken);

            // An unknown site is reported as an error and skipped, so no door groups are created
            // for it.
            if (site == null)
            {
                importResult.Errors.Add(new ImportError(ImportErrorType.SiteNotFound, siteId.ToString()));
                return;
            }

            // Group ids are made distinct across all doors of the site, so each group is looked up
            // or created only once.
            var doorGroupIds = doorsBySiteGroup
                .SelectMany(x => x.DoorGroupIds)
                .Distinct();

            var doorGroupsById = await CreateOrGetDoorGroups(doorGroupIds, site, importResult, cancellationToken);

            foreach (var doorToProcess in doorsBySiteGroup)
            {
                await ProcessDoorAsync(
                    doorToProcess,
                    doorGroupsById,
                    site,
                    importResult,
                    cancellationToken);
            }
        }

        private async Task ProcessDoorAsync(
            ImportParsedDoor doorToProcess,
            IReadOnlyDictionary<int, DoorGroup> doorGroupsById,
            Site site,
            ImportResult importResult,
            CancellationToken cancellationToken)
        {
            // Id and both unlock times must have values. The unlock times are whole seconds, so 5
            // becomes a TimeSpan of five seconds.
            var doorId = doorToProcess.Id!.Value;
            var defaultUnlockTime = TimeSpan.FromSeconds((int)doorToProcess.DefaultUnlockTime!);
            var extendedUnlockTime = TimeSpan.FromSeconds((int)doorToProcess.ExtendedUnlockTime!);

            // The dictionary holds every id used here, because it was built from the same doors.
            // The Select is lazy and runs when Create or UpdateDoor enumerates it.
            var doorGroups = doorToProcess
                .DoorGroupIds
                .Select(doorGroupId => doorGroupsById[doorGroupId]);

            // Door ids are looked up within the site's OssSoId, so the same id at another site is
            // a different door.
            var doorToCreateOrUpdate = await _doorRepository.GetByDoorIdAsync(doorId, site.OssSoId, cancellationToken);

            if (doorToCreateOrUpdate == null)
            {
                doorToCreateOrUpdate = Door.Create(
                    site,
                    (ushort)doorId,
                    doorToProcess.Name,
                    doorToProcess.Description,
                    defaultUnlockTime,
                    extendedUnlockTime,
                    doorGroups);
            }
            else
            {
                doorToCreateOrUpdate.UpdateDoor(
                    site,
                    (ushort)doorId,
                    doorToProcess.Name,
                    doorToProcess.Description,
                    defaultUnlockTime,
                    extendedUnlockTime,
                    doorGroups);
            }

            // New and existing doors both go through Update before they are recorded.
            _doorRepository.Update(doorToCreateOrUpdate);

            // Every processed door is added here, whether new or existing, which is why the
            // license count filters on the added event.
            importResult.Doors.Add(doorToCreateOrUpdate);
            _logger.LogDebug("Added / updated door {DoorId} for site {SiteId}", doorId, site.OssSoId);
        }

        /// <summary>
        /// Returns a map from each requested group id to an existing or newly created DoorGroup for
        /// the site.
        /// </summary>
        private async Task<Dictionary<int, DoorGroup>> CreateOrGetDoorGroups(
            IEnumerable<int> doorGroupIds,
            Site site,
            ImportResult importResult,
            CancellationToken cancellationToken)
        {
            var doorGroupsById = new Dictionary<int, DoorGroup>();

            foreach (var doorGroupId in doorGroupIds)
            {
                var doorGroup = await _doorGroupRepository
                    .GetByDoorGroupIdAsync(doorGroupId, site.OssSoId, cancellationToken);

                if (doorGroup == null)
                {
                    // A missing group is created with a generated name, such as "Door group 7" for
                    // id 7, and registered with Add.
                    doorGroup = new DoorGroup
                    {
                        OssSoId = (ushort)doorGroupId,
                        Site = site,
                        Name = $"Door group {doorGroupId}"
                    };
                    _logger.LogDebug("Added door group {DoorGroupId} for site {SiteId}", doorGroupId, site.OssSoId);
                    _doorGroupRepository.Add(doorGroup);
                }

                // Dictionary.Add throws on a repeated key, so this relies on the ids being
                // distinct.
                doorGroupsById.Add(doorGroupId, doorGroup);
                // Both existing and new groups are reported in the result.
                importResult.DoorGroups.Add(doorGroup);
            }

            return doorGroupsById;
        }
    }
}
