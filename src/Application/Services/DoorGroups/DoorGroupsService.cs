/*
 * Turns message-broker DoorGroup payloads into domain door groups, checks them against the site
 * and door data, and persists them. AddAsync builds a fresh DoorGroup and UpdateAsync loads the
 * stored one; both fill it through UpdateDoorGroupAsync, which resolves the site by SiteId and
 * replaces the name, description, OssSoId and door links. The shared constraint check then runs
 * three tests in order: OssSoId unique within the site, every requested door existing, and every
 * door sharing the group's site. Only after those tests pass is the repository called and the unit
 * of work saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.OSSSO.Domain.AggregatesModel;
using Ixdalin.OSSSO.Domain.Exceptions;
using Payloads = Ixdalin.MessageBroker.Contracts.Payloads;

namespace Ixdalin.OSSSO.Application.Services.DoorGroups
{
    public class DoorGroupsService : IDoorGroupsService
    {
        private readonly IDoorRepository _doorRepository;
        private readonly IDoorGroupRepository _doorGroupRepository;
        private readonly ISiteRepository _siteRepository;


        public DoorGroupsService(
            ISiteRepository siteRepository,
            IDoorRepository doorRepository,
            IDoorGroupRepository doorGroupRepository)
        {
            _siteRepository = siteRepository ?? throw new ArgumentNullException(nameof(siteRepository));
            _doorRepository = doorRepository ?? throw new ArgumentNullException(nameof(doorRepository));
            _doorGroupRepository = doorGroupRepository ?? throw new ArgumentNullException(nameof(doorGroupRepository));
        }

        public async Task<List<DoorGroup>> QueryAsync(Guid? id, CancellationToken cancellationToken)
        {
            var doorGroups = await _doorGroupRepository.QueryAsync(id, cancellationToken).ConfigureAwait(false);

            return doorGroups;
        }

        public async Task<DoorGroup> AddAsync(Payloads.DoorGroup mbDoorGroup, CancellationToken cancellationToken)
        {
            if (mbDoorGroup is null)
            {
                throw new ArgumentNullException(nameof(mbDoorGroup));
            }

            // A payload whose SiteId is unknown already fails here, inside GetSiteAsync, before
            // any constraint check.
            var domainDoorGroup = await NewDoorGroupAsync(mbDoorGroup, cancellationToken).ConfigureAwait(false);

            await CheckGeneralDomainConstraintsAsync(domainDoorGroup, mbDoorGroup, cancellationToken).ConfigureAwait(false);

            var addedDomainDoorGroup = _doorGroupRepository.Add(domainDoorGroup);

            await _doorGroupRepository.UnitOfWork.SaveEntitiesAsync(cancellationToken).ConfigureAwait(false);

            return addedDomainDoorGroup;
        }

        public async Task<DoorGroup> UpdateAsync(Payloads.DoorGroup mbDoorGroup, CancellationToken cancellationToken)
        {
            if (mbDoorGroup is null)
            {
                throw new ArgumentNullException(nameof(mbDoorGroup));
            }

            // The payload's Id selects which stored group to change.
            var domainDoorGroup = await _doorGroupRepository.FindAsync(mbDoorGroup.Id, cancellationToken).ConfigureAwait(false);

            if (domainDoorGroup is null)
            {
                throw new EntityNotFoundException($"There is no door group with id {mbDoorGroup.Id}");
            }

            // Mutates the loaded entity in place. If the following check throws, Update and the
            // save are skipped, but the loaded object already holds the payload values.
            await UpdateDoorGroupAsync(domainDoorGroup, mbDoorGroup, cancellationToken).ConfigureAwait(false);

            await CheckGeneralDomainConstraintsAsync(domainDoorGroup, mbDoorGroup, cancellationToken).ConfigureAwait(false);

            _doorGroupRepository.Update(domainDoorGroup);

            await _doorGroupRepository.UnitOfWork.SaveEntitiesAsync(cancellationToken).ConfigureAwait(false);

            return domainDoorGroup;
        }

        public async Task<DoorGroup> DeleteAsync(Guid id, CancellationToken cancellationToken)
        {
            DoorGroup doorGroup = await _doorGroupRepository.FindAsync(id, cancellationToken).ConfigureAwait(false);

            if (doorGroup is null)
            {
                throw new EntityNotFoundException($"There is no door group with id {id}");
            }

            _doorGroupRepository.Delete(doorGroup);

            await _doorGroupRepository.UnitOfWork.SaveEntitiesAsync(cancellationToken).ConfigureAwait(false);

            return doorGroup;
        }

        //Checks for DoorGroup entities with DoorGroupDoors that the constraints (OssSoId unique per site,
        //all DoorGroupDoors have the same site as the DoorGroup assigned) are passed
        private async Task CheckGeneralDomainConstraintsAsync(DoorGroup doorGroupToCheck, Payloads.DoorGroup mbDoorGroup, CancellationToken cancellationToken)
        {
            // Ensure that the new door group ossId doesn't exist
            var doorGroupWithSameOssSoId = await _doorGroupRepository.GetByDoorGroupIdAsync(doorGroupToCheck.OssSoId, doorGroupToCheck.Site.OssSoId, cancellationToken).ConfigureAwait(false);

            // A match on the same OssSoId and site is allowed when it is the group being checked.
            // For example, updating group G while keeping its OssSoId finds G itself and passes,
            // but another group with that OssSoId on the site throws EntityAlreadyExistsException.
            if (!(doorGroupWithSameOssSoId is null) && doorGroupWithSameOssSoId.Id != doorGroupToCheck.Id)
            {
                throw new EntityAlreadyExistsException($"There is already a door group with id {doorGroupToCheck.OssSoId} on site {doorGroupToCheck.Site.OssSoId}");
            }

            // Ensure that all doorIds exist
            var domainDoors = (await _doorRepository.QueryAsync(mbDoorGroup.DoorIds, cancellationToken).ConfigureAwait(false)).ToList();
            // Each requested id is compared against the loaded doors. For example, DoorIds [a, b,
            // c] with only a and c found yields [b], and the exception lists b.
            var nonExistingDoorIds = mbDoorGroup.DoorIds.Where(doorGuid => !domainDoors.Exists(door => door.Id == doorGuid)).ToList();

            if (nonExistingDoorIds.Any())
            {
                throw new EntityNotFoundException($"The following door ids for door group with id {doorGroupToCheck.Id} could not be found: {string.Join(", ", nonExistingDoorIds)}");
            }

            // Ensure that doorids have the same siteId
            var doorsWithADifferentSiteId = domainDoors.Where(door => door.Site != doorGroupToCheck.Site).Select(door => door.Id).ToList();

            // Doors whose Site is not equal to the group's Site under the != operator are
            // collected. A site mismatch is reported with EntityNotFoundException, the same
            // exception as a missing door.
            if (doorsWithADifferentSiteId.Any())
            {
                throw new EntityNotFoundException($"The following door ids for door group with id {doorGroupToCheck.Id} belong to a different site: {string.Join(", ", doorsWithADifferentSiteId)}");
            }
        }

        private async Task UpdateDoorGroupAsync(DoorGroup domainDoorGroup, Payloads.DoorGroup mbDoorGroup, CancellationToken cancellationToken)
        {
            // The site is resolved first, so an unknown SiteId throws before any field of the
            // group is changed.
            domainDoorGroup.Site = await GetSiteAsync(mbDoorGroup, cancellationToken).ConfigureAwait(false);
            domainDoorGroup.Name = mbDoorGroup.Name;
            domainDoorGroup.Description = mbDoorGroup.Description;
            domainDoorGroup.OssSoId = mbDoorGroup.OssSoId;
            // Replaces the whole door link list rather than merging it. Each link carries only the
            // door id, with Door left null, and points back to this group through both DoorGroupId
            // and DoorGroup.
            domainDoorGroup.DoorGroupDoors = mbDoorGroup.DoorIds.Select(doorId => new DoorGroupDoor { DoorId = doorId, Door = null, DoorGroupId = domainDoorGroup.Id, DoorGroup = domainDoorGroup }).ToList();
        }

        /// <summary>
        /// A new DoorGroup filled through the same path that updates use, so creation and update
        /// map payload fields identically.
        /// </summary>
        private async Task<DoorGroup> NewDoorGroupAsync(Payloads.DoorGroup mbDoorGroup, CancellationToken cancellationToken)
        {
            var doorGroup = new DoorGroup();
            await UpdateDoorGroupAsync(doorGroup, mbDoorGroup, cancellationToken).ConfigureAwait(false);
            return doorGroup;
        }

        /// <summary>
        /// Resolves the payload's SiteId and turns a missing site into EntityNotFoundException.
        /// </summary>
        private async Task<Site> GetSiteAsync(Payloads.DoorGroup mbDoorGroup, CancellationToken cancellationToken)
        {
            var site = await _siteRepository.GetBySiteIdAsync(mbDoorGroup.SiteId, cancellationToken).ConfigureAwait(false);

            if (site is null)
            {
                throw new EntityNotFoundException($"There is no site with siteId {mbDoorGroup.SiteId}");
            }

            return site;
        }
    }
}
