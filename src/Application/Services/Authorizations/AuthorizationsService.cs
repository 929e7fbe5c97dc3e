/*
 * Validates Authorization entities and persists them through the authorization repository,
 * covering lookup, add, update and delete. Add and update both run CheckGeneralDomainConstraints,
 * which caps the distinct schedules and door info entries of one authorization. Update also checks
 * each credential holder that already has the authorization, making sure the changed version would
 * keep that holder within the same door info cap. Each write is staged on the repository and only
 * then committed with UnitOfWork.SaveEntitiesAsync, so a failed check throws before anything is
 * saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.OSSSO.Application.Converters;
using Ixdalin.OSSSO.Domain.AggregatesModel;
using Ixdalin.OSSSO.Domain.Exceptions;

namespace Ixdalin.OSSSO.Application.Services.Authorizations
{
    public class AuthorizationsService : IAuthorizationsService
    {
        private readonly IAuthorizationRepository _authorizationRepository;
        /// <summary>
        /// Read only on the update path, to find the cardholder records that already hold the
        /// authorization being changed.
        /// </summary>
        private readonly ICredentialHolderAuthorizationsRepository _credentialHolderAuthorizationsRepository;
        /// <summary>
        /// These three repositories resolve door, door group and schedule ids into entities when
        /// the update check rebuilds the authorization.
        /// </summary>
        private readonly IDoorRepository _doorRepository;
        private readonly IDoorGroupRepository _doorGroupRepository;
        private readonly IScheduleRepository _scheduleRepository;

        public AuthorizationsService(
            IAuthorizationRepository authorizationRepository,
            ICredentialHolderAuthorizationsRepository credentialHolderAuthorizationsRepository,
            IDoorRepository doorRepository,
            IDoorGroupRepository doorGroupRepository,
            IScheduleRepository scheduleRepository)
        {
            _authorizationRepository = authorizationRepository ?? throw new ArgumentNullException(nameof(authorizationRepository));
            _credentialHolderAuthorizationsRepository = credentialHolderAuthorizationsRepository ?? throw new ArgumentNullException(nameof(credentialHolderAuthorizationsRepository));
            _doorRepository = doorRepository ?? throw new ArgumentNullException(nameof(doorRepository));
            _doorGroupRepository = doorGroupRepository ?? throw new ArgumentNullException(nameof(doorGroupRepository));
            _scheduleRepository = scheduleRepository ?? throw new ArgumentNullException(nameof(scheduleRepository));
        }

        public Task<List<Authorization>> QueryAsync(Guid? id, CancellationToken cancellationToken)
        {
            // A null id becomes an empty sequence and a value becomes a one-element array, so the
            // repository is never handed null.
            var ids = id is null ? Enumerable.Empty<Guid>() : new[] { id.Value };
            return _authorizationRepository.QueryAsync(ids, cancellationToken);
        }

        public async Task<Authorization> AddAsync(Authorization authorizationToAdd, CancellationToken cancellationToken)
        {
            if (authorizationToAdd is null)
            {
                throw new ArgumentNullException(nameof(authorizationToAdd));
            }

            // Only the per-authorization limits apply on add; the per-cardholder check runs only
            // in UpdateAsync.
            CheckGeneralDomainConstraints(authorizationToAdd);

            var addedAuthorization = _authorizationRepository.Add(authorizationToAdd);
            await _authorizationRepository.UnitOfWork.SaveEntitiesAsync(cancellationToken);

            return addedAuthorization;
        }

        public async Task<Authorization> UpdateAsync(Authorization authorizationToUpdate, CancellationToken cancellationToken)
        {
            if (authorizationToUpdate is null)
            {
                throw new ArgumentNullException(nameof(authorizationToUpdate));
            }

            // The loaded entity serves only as an existence check; the incoming object is what
            // gets validated, updated and returned.
            var authorization = await _authorizationRepository.FindAsync(authorizationToUpdate.Id, cancellationToken);
            if (authorization is null)
            {
                throw new EntityNotFoundException($"There is no authorization with id {authorizationToUpdate.Id}");
            }
            
            CheckGeneralDomainConstraints(authorizationToUpdate);
            // This runs after the general checks, so an authorization that already breaks the
            // schedule or door limits fails with InvalidObjectException before any cardholder data
            // is loaded.
            await CheckCredentialHolderAuthorizationsAsync(authorizationToUpdate, cancellationToken);
            
            _authorizationRepository.Update(authorizationToUpdate);
            await _authorizationRepository.UnitOfWork.SaveEntitiesAsync(cancellationToken);

            return authorizationToUpdate;
        }

        public async Task<Authorization> DeleteAsync(Guid id, CancellationToken cancellationToken) 
        {
            var authorization = await _authorizationRepository.FindAsync(id, cancellationToken);
            if (authorization is null)
            {
                throw new EntityNotFoundException($"There is no authorization with id {id}");
            }

            // The loaded entity is deleted and returned, so the caller gets the authorization as
            // it was stored before removal.
            _authorizationRepository.Delete(authorization);
            await _authorizationRepository.UnitOfWork.SaveEntitiesAsync(cancellationToken);

            return authorization;
        }

        private static void CheckGeneralDomainConstraints(Authorization authorization) 
        {
            const int maxNumberOfSchedules = 3;
            const int maxNumberOfDoorInfos = 72;

            var scheduleIdsDoor = authorization.Doors.Select(x => x.ScheduleId);
            var scheduleIdsDoorGroup = authorization.DoorGroups.Select(x => x.ScheduleId);
            // Null schedule ids mean no schedule and are dropped, and an id shared by doors and
            // door groups counts once. Example: doors with A, A and null plus door groups with B
            // and C give {A, B, C}, which is three and passes; one more group with D makes four
            // and throws.
            var schedules = scheduleIdsDoor.Concat(scheduleIdsDoorGroup).Where(x => x != null).Select(x => x.Value).Distinct();
            var numberOfSchedules = schedules.Count();
            if (numberOfSchedules > maxNumberOfSchedules)
            {
                throw new InvalidObjectException(
                    "Authorization contains more schedules than allowed. " +
                    $"NumberOfSchedules={numberOfSchedules}, MaxNumberOfSchedules={maxNumberOfSchedules}");
            }

            // The count comes from AuthorizationConverter, so this limit applies to whatever that
            // converter counts, not to the raw number of doors plus groups.
            var numberOfDoorInfos = AuthorizationConverter.GetNumberOfDoorInfo(authorization);
            if (numberOfDoorInfos > maxNumberOfDoorInfos)
            {
                throw new InvalidObjectException(
                    "Authorization contains more doors / door groups than allowed. " +
                    $"Number={numberOfDoorInfos}, MaxNumber={maxNumberOfDoorInfos}");
            }
        }

        private async Task CheckCredentialHolderAuthorizationsAsync(Authorization authorizationToUpdate, CancellationToken cancellationToken)
        {
            // This is the same cap as in CheckGeneralDomainConstraints, applied here to everything
            // one cardholder would hold after the change.
            const int maxNumberOfDoorInfos = 72;

            var credentialHolderAuthorizations = await _credentialHolderAuthorizationsRepository.GetByAuthorizationIdAsync(authorizationToUpdate.Id, cancellationToken);

            var doorIds = authorizationToUpdate.Doors.Select(x => x.DoorId);
            // Referenced doors, door groups and schedules are loaded so that the rebuilt
            // authorization below can pair every id with its entity.
            var doors = await _doorRepository.QueryAsync(doorIds, cancellationToken);

            var doorGroupIds = authorizationToUpdate.DoorGroups.Select(x => x.DoorGroupId);
            var doorGroups = await _doorGroupRepository.QueryAsync(doorGroupIds, cancellationToken);

            var scheduleIdsDoor = authorizationToUpdate.Doors.Where(x => x.ScheduleId != null).Select(x => x.ScheduleId.Value);
            var scheduleIdsDoorGroup = authorizationToUpdate.DoorGroups.Where(x => x.ScheduleId != null).Select(x => x.ScheduleId.Value);
            var scheduleIds = scheduleIdsDoor.Concat(scheduleIdsDoorGroup).Distinct();
            var schedules = await _scheduleRepository.QueryAsync(scheduleIds, cancellationToken);

            // Single throws InvalidOperationException when a referenced id was not returned by its
            // repository or matches more than one entity. An update that points at an unknown
            // door, door group or schedule therefore fails here, before any limit is checked.
            var updatedAuthorization = new Authorization(
                authorizationToUpdate.Name,
                authorizationToUpdate.Description,
                authorizationToUpdate.Doors.Select(door => new AuthorizedDoor
                {
                    DoorId = door.DoorId,
                    Door = doors.Single(x => x.Id == door.DoorId),
                    ScheduleId = door.ScheduleId,
                    Schedule = door.ScheduleId is null ? null : schedules.Single(x => x.Id == door.ScheduleId),
                    IsToggleEnabled = door.IsToggleEnabled,
                }),
                authorizationToUpdate.DoorGroups.Select(doorGroup => new AuthorizedDoorGroup
                {
                    DoorGroupId = doorGroup.DoorGroupId,
                    DoorGroup = doorGroups.Single(x => x.Id == doorGroup.DoorGroupId),
                    ScheduleId = doorGroup.ScheduleId,
                    Schedule = doorGroup.ScheduleId is null ? null : schedules.Single(x => x.Id == doorGroup.ScheduleId),
                    IsToggleEnabled = doorGroup.IsToggleEnabled,
                }));

            foreach (var credentialHolderAuthorization in credentialHolderAuthorizations)
            {
                // The stored copy of this authorization is dropped and the rebuilt one is added in
                // its place, so its old doors are not counted next to the new ones.
                var otherAuthorizations = credentialHolderAuthorization.Authorizations
                    .Where(x => x.Id != authorizationToUpdate.Id).ToList();

                var wouldBeAuthorizations = otherAuthorizations
                    .Concat(new [] { updatedAuthorization })
                    .ToList();

                var numDoorInfos = AuthorizationConverter.GetNumberOfDoorInfo(wouldBeAuthorizations);
                // Example: if the converter reports 73 for one cardholder's combined list, that
                // exceeds 72 and the whole update is rejected; the first cardholder over the limit
                // ends the loop.
                if (numDoorInfos > maxNumberOfDoorInfos)
                {
                    var message = $"Modifying this authorization would cause one or more of its cardholders to exceed the " +
                                  $"limit of locks/lock groups per cardholder ({maxNumberOfDoorInfos}).";
                    throw new LimitReachedException(message);
                }
            }
        }
    }
}
