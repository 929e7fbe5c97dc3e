/*
 * Validates, stores and removes the authorization assignments of credential holders, and reports
 * how many door and door-group entries a set of authorizations adds up to. Reads pass straight
 * through to the credential-holder repository. AddAsync and UpdateAsync both run the shared
 * constraint check first: every referenced authorization must exist, and the summed door info must
 * not exceed the per-card limit. Only after that check do they test for a duplicate or a missing
 * record, call the repository and save through its unit of work. Both delete overloads load the
 * record first and throw EntityNotFoundException when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.OSSSO.Application.Converters;
using Ixdalin.OSSSO.Domain.AggregatesModel;
using Ixdalin.OSSSO.Domain.Exceptions;

namespace Ixdalin.OSSSO.Application.Services.CredentialHolderAuthorizations
{
    public class CredentialHolderAuthorizationsService : ICredentialHoldersAuthorizationsService
    {
        /// <summary>
        /// Per-card ceiling on door and door-group entries. CheckGeneralDomainConstraintsAsync
        /// enforces it and GetNumberOfDoorsAndDoorGroupsForAuthorizationsInfoAsync reports it, so
        /// both always use the same number.
        /// </summary>
        private const int MaxNumberOfAuthorizationEntriesPerCard = 72;

        private readonly ICredentialHolderAuthorizationsRepository _repository;
        private readonly IAuthorizationRepository _authorizationRepository;

        public CredentialHolderAuthorizationsService(ICredentialHolderAuthorizationsRepository repository, IAuthorizationRepository authorizationRepository)
        {
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
            _authorizationRepository = authorizationRepository ?? throw new ArgumentNullException(nameof(authorizationRepository));
        }

        public Task<List<Domain.AggregatesModel.CredentialHolderAuthorization>> QueryAsync(Guid? id, CancellationToken cancellationToken)
        {
            return _repository.QueryAsync(id, cancellationToken);
        }

        public Task<Domain.AggregatesModel.CredentialHolderAuthorization> FindAsync(string credentialHolderId, CancellationToken cancellationToken)
        {
            return _repository.FindAsync(credentialHolderId, cancellationToken);
        }

        public async Task<Domain.AggregatesModel.CredentialHolderAuthorization> AddAsync(Domain.AggregatesModel.CredentialHolderAuthorization authorizationToAdd, CancellationToken cancellationToken)
        {
            if (authorizationToAdd is null)
            {
                throw new ArgumentNullException(nameof(authorizationToAdd));
            }

            // The constraint check runs before the duplicate test, so input with unknown
            // authorizations or too many entries fails with InvalidObjectException or
            // LimitReachedException even when the holder already has a record.
            await CheckGeneralDomainConstraintsAsync(authorizationToAdd, cancellationToken).ConfigureAwait(false);

            var authorizationWithSameCredentialHolderId =
                await _repository.HasCredentialHolderIdAsync(authorizationToAdd.CredentialHolderId, cancellationToken).ConfigureAwait(false);

            // Each credential holder may have only one authorization record. A second add for the
            // same CredentialHolderId is rejected here, before the repository's Add is called.
            if (authorizationWithSameCredentialHolderId)
            {
                throw new InvalidObjectException("There is already a credential holder authorization for " +
                                                          $"credential holder with id {authorizationToAdd.CredentialHolderId}.");
            }

            // The returned object is the one the repository's Add hands back, captured before the
            // save; it is not reloaded afterwards.
            var addedAuthorization = _repository.Add(authorizationToAdd);

            await _repository.UnitOfWork.SaveEntitiesAsync(cancellationToken).ConfigureAwait(false);

            return addedAuthorization;
        }

        public async Task<Domain.AggregatesModel.CredentialHolderAuthorization> UpdateAsync(Domain.AggregatesModel.CredentialHolderAuthorization authorizationToUpdate, CancellationToken cancellationToken)
        {
            if (authorizationToUpdate is null)
            {
                throw new ArgumentNullException(nameof(authorizationToUpdate));
            }

            await CheckGeneralDomainConstraintsAsync(authorizationToUpdate, cancellationToken).ConfigureAwait(false);

            // Existence is checked by the record's Id, not by CredentialHolderId, after the
            // constraint check has passed.
            var authorizationExists = await _repository.HasCredentialHolderAuthorizationIdAsync(authorizationToUpdate.Id, cancellationToken).ConfigureAwait(false);

            if (!authorizationExists)
            {
                throw new EntityNotFoundException($"There is no credential holder authorization with id {authorizationToUpdate.Id}");
            }

            await _repository.UpdateAsync(authorizationToUpdate, cancellationToken).ConfigureAwait(false);

            await _repository.UnitOfWork.SaveEntitiesAsync(cancellationToken).ConfigureAwait(false);

            // Returns the caller's own object, not a copy read back after the save.
            return authorizationToUpdate;
        }

        /// <summary>
        /// Looks the record up by credential holder id. The message in the not-found exception
        /// therefore names the holder, not the record Id.
        /// </summary>
        public async Task<Domain.AggregatesModel.CredentialHolderAuthorization> DeleteAsync(string credentialHolderId, CancellationToken cancellationToken)
        {
            Domain.AggregatesModel.CredentialHolderAuthorization authorization =
                await _repository.FindAsync(credentialHolderId, cancellationToken).ConfigureAwait(false);

            if (authorization is null)
            {
                throw new EntityNotFoundException("There is no credential holder authorization for " +
                                                           $"credential holder with id {credentialHolderId}");
            }

            _repository.Delete(authorization);

            await _repository.UnitOfWork.SaveEntitiesAsync(cancellationToken).ConfigureAwait(false);

            return authorization;
        }

        /// <summary>
        /// Same flow as the credential-holder overload, but keyed by the record's Guid.
        /// </summary>
        public async Task<Domain.AggregatesModel.CredentialHolderAuthorization> DeleteAsync(Guid id, CancellationToken cancellationToken)
        {
            Domain.AggregatesModel.CredentialHolderAuthorization authorization =
                await _repository.FindAsync(id, cancellationToken).ConfigureAwait(false);

            if (authorization is null)
            {
                throw new EntityNotFoundException($"There is no credential holder authorization with id {id}");
            }

            _repository.Delete(authorization);

            await _repository.UnitOfWork.SaveEntitiesAsync(cancellationToken).ConfigureAwait(false);

            return authorization;
        }

        /// <summary>
        /// Informational only: unlike the constraint check, this method never throws when the count
        /// is above the limit. For example, authorizations that sum to 80 return
        /// NumberOfDoorsAndDoorGroups 80 with MaxNumberOfDoorsAndDoorGroupsPerCard 72.
        /// </summary>
        public async Task<DoorsAndDoorGroupsForAuthorizationsInfo> GetNumberOfDoorsAndDoorGroupsForAuthorizationsInfoAsync(IReadOnlyList<Guid> authorizationIds, CancellationToken cancellationToken)
        {
            var numberOfDoorsAndDoorGroups = 0;

            // An empty id list skips the repository query and reports a count of 0.
            if(authorizationIds.Count > 0)
            {
                var authorizations = await _authorizationRepository.QueryAsync(authorizationIds, cancellationToken).ConfigureAwait(false);
                numberOfDoorsAndDoorGroups = authorizations.GetNumberOfDoorInfo();
            }

            return new DoorsAndDoorGroupsForAuthorizationsInfo
            {
                NumberOfDoorsAndDoorGroups = numberOfDoorsAndDoorGroups,
                MaxNumberOfDoorsAndDoorGroupsPerCard = MaxNumberOfAuthorizationEntriesPerCard
            };
        }

        private async Task CheckGeneralDomainConstraintsAsync(Domain.AggregatesModel.CredentialHolderAuthorization authorizationToCheck, CancellationToken cancellationToken)
        {
            // The first rule: HasValidAuthorizationsAsync must confirm the referenced
            // authorizations, otherwise InvalidObjectException is thrown before any counting is
            // done.
            var authorizationsExist =
                await _repository.HasValidAuthorizationsAsync(authorizationToCheck, cancellationToken).ConfigureAwait(false);

            if (!authorizationsExist)
            {
                throw new InvalidObjectException("At least one of the authorizations does not exist.");
            }

            // Loads the authorizations named by the assignments and sums their door info, the same
            // measure the info method reports.
            var authorizationIds = authorizationToCheck.AuthorizationAssignments.Select(x => x.AuthorizationId);
            var authorizations = await _authorizationRepository.QueryAsync(authorizationIds, cancellationToken).ConfigureAwait(false);
            var numberOfDoorsAndDoorGroups = authorizations.GetNumberOfDoorInfo();

            // The test is strictly greater-than, so exactly 72 entries pass and 73 throw
            // LimitReachedException; the message carries both numbers.
            if (numberOfDoorsAndDoorGroups > MaxNumberOfAuthorizationEntriesPerCard)
            {
                throw new LimitReachedException("There are more authorization entries configured than allowed. " +
                                                $"AuthorizationEntries={numberOfDoorsAndDoorGroups}, MaxNumber={MaxNumberOfAuthorizationEntriesPerCard}");
            }
        }
    }
}
