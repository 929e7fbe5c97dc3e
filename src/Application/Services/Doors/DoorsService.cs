/*
 * Creates, updates and deletes doors from message-broker Door payloads. AddAsync first asks the
 * license service whether one more door may be created, then resolves the site, builds the door
 * with Door.Create and checks it. UpdateAsync loads the existing door, applies the payload with
 * UpdateDoor and runs the same check; it makes no license call. The only constraint checked is
 * that OssSoId is unique within the door's site. Changes go through the door repository and its
 * unit of work save.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.OSSSO.Domain.AggregatesModel;
using Ixdalin.OSSSO.Domain.Exceptions;
using Ixdalin.OSSSO.Domain.Services.Licenses;
using Payloads = Ixdalin.MessageBroker.Contracts.Payloads;

namespace Ixdalin.OSSSO.Application.Services.Doors
{
    public class DoorsService : IDoorsService
    {
        private readonly IDoorRepository _doorRepository;
        private readonly ILicenseService _licenseService;
        private readonly ISiteRepository _siteRepository;

        public DoorsService(
            ISiteRepository siteRepository,
            IDoorRepository doorRepository,
            ILicenseService licenseService)
        {
            _siteRepository = siteRepository ?? throw new ArgumentNullException(nameof(siteRepository));
            _doorRepository = doorRepository ?? throw new ArgumentNullException(nameof(doorRepository));
            _licenseService = licenseService ?? throw new ArgumentNullException(nameof(licenseService));
        }

        public Task<List<Door>> QueryAsync(Guid? id, CancellationToken cancellationToken)
        {
            return _doorRepository.QueryAsync(id, cancellationToken);
        }

        public async Task<Door> AddAsync(Payloads.Door mbDoor, CancellationToken cancellationToken)
        {
            if (mbDoor is null)
            {
                throw new ArgumentNullException(nameof(mbDoor));
            }

            // The license check comes before the site lookup, so a refused license is reported
            // even when the SiteId is also unknown.
            var isCreationOfDoorsAllowed = await _licenseService.IsCreationOfDoorsAllowedAsync(1, cancellationToken).ConfigureAwait(false);
            if(!isCreationOfDoorsAllowed)
            {
                throw new LicenseExceededException("You are not allowed to create more locks.");
            }

            var site = await GetSiteAsync(mbDoor.SiteId, cancellationToken).ConfigureAwait(false);

            // A new door starts with an empty door group list; links to groups are made through
            // door group payloads.
            var domainDoor = Door.Create(site, mbDoor.OssSoId, mbDoor.Name, mbDoor.Description,
                mbDoor.DefaultUnlockTime, mbDoor.ExtendedUnlockTime, Array.Empty<DoorGroup>());

            await CheckGeneralDomainConstraintsAsync(domainDoor, cancellationToken).ConfigureAwait(false);

            var createdDomainDoor = _doorRepository.Add(domainDoor);

            await _doorRepository.UnitOfWork.SaveEntitiesAsync(cancellationToken).ConfigureAwait(false);

            return createdDomainDoor;
        }

        public async Task<Door> UpdateAsync(Payloads.Door mbDoor, CancellationToken cancellationToken)
        {
            if (mbDoor is null)
            {
                throw new ArgumentNullException(nameof(mbDoor));
            }

            var domainDoor = await _doorRepository.FindAsync(mbDoor.Id, cancellationToken).ConfigureAwait(false);

            if (domainDoor is null)
            {
                throw new EntityNotFoundException($"There is no door with id {mbDoor.Id}");
            }

            // The site is resolved from the payload on every update, so the payload decides which
            // site the door belongs to.
            var site = await GetSiteAsync(mbDoor.SiteId, cancellationToken).ConfigureAwait(false);

            domainDoor.UpdateDoor(site, mbDoor.OssSoId, mbDoor.Name, mbDoor.Description,
                mbDoor.DefaultUnlockTime, mbDoor.ExtendedUnlockTime);

            // The check runs after UpdateDoor, so it sees the new OssSoId and site. If it throws,
            // Update and the save are skipped.
            await CheckGeneralDomainConstraintsAsync(domainDoor, cancellationToken).ConfigureAwait(false);

            _doorRepository.Update(domainDoor);

            await _doorRepository.UnitOfWork.SaveEntitiesAsync(cancellationToken).ConfigureAwait(false);

            return domainDoor;
        }

        /// <summary>
        /// Loads the door by Id, throws EntityNotFoundException when it is missing, then deletes it
        /// and saves.
        /// </summary>
        public async Task<Door> DeleteAsync(Guid id, CancellationToken cancellationToken)
        {
            Door door = await _doorRepository.FindAsync(id, cancellationToken).ConfigureAwait(false);

            if (door is null)
            {
                throw new EntityNotFoundException($"There is no door with id {id}");
            }

            _doorRepository.Delete(door);

            await _doorRepository.UnitOfWork.SaveEntitiesAsync(cancellationToken).ConfigureAwait(false);

            return door;
        }

        //Checks for Door entities that the constraints (OssSoId unique per site) are passed
        private async Task CheckGeneralDomainConstraintsAsync(Door doorToCheck, CancellationToken cancellationToken)
        {
            var doorWithSameOssSoId =
                await _doorRepository.GetByDoorIdAsync(doorToCheck.OssSoId, doorToCheck.Site.OssSoId, cancellationToken).ConfigureAwait(false);

            // A hit on the same OssSoId and site passes only when it is this door itself, which
            // lets an update keep its own id.
            if (!(doorWithSameOssSoId is null) && doorWithSameOssSoId.Id != doorToCheck.Id)
            {
                throw new EntityAlreadyExistsException($"There is already a door with door id {doorToCheck.OssSoId} on site {doorToCheck.Site.OssSoId}");
            }
        }

        /// <summary>
        /// Turns an unknown site id into EntityNotFoundException, so the callers never receive a
        /// null site.
        /// </summary>
        private async Task<Site> GetSiteAsync(int siteId, CancellationToken cancellationToken)
        {
            var site = await _siteRepository.GetBySiteIdAsync(siteId, cancellationToken).ConfigureAwait(false);

            if (site is null)
            {
                throw new EntityNotFoundException($"There is no site with siteId {siteId}");
            }

            return site;
        }
    }
}
