/*
 * Contract for managing CredentialHolderAuthorization aggregates asynchronously, addressed either
 * by Guid id or by the credential holder's string id, plus a count of doors and door groups for a
 * set of authorization ids.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.OSSSO.Domain.AggregatesModel;

namespace Ixdalin.OSSSO.Application.Services.CredentialHolderAuthorizations
{
    public interface ICredentialHoldersAuthorizationsService
    {
        Task<List<CredentialHolderAuthorization>> QueryAsync(Guid? id, CancellationToken cancellationToken);

        /// <summary>
        /// Looks up by the credential holder's string id rather than by the Guid used by QueryAsync
        /// and the first DeleteAsync.
        /// </summary>
        Task<CredentialHolderAuthorization> FindAsync(string credentialHolderId, CancellationToken cancellationToken);

        Task<CredentialHolderAuthorization> AddAsync(CredentialHolderAuthorization authorizationToAdd,
            CancellationToken cancellationToken);

        Task<CredentialHolderAuthorization> UpdateAsync(CredentialHolderAuthorization authorizationToUpdate,
            CancellationToken cancellationToken);

        Task<CredentialHolderAuthorization> DeleteAsync(Guid id, CancellationToken cancellationToken);

        /// <summary>
        /// Delete mainly for cleanup a CredentialHolder (E.g. after removing a related service, etc.) 
        /// </summary>
        Task<CredentialHolderAuthorization> DeleteAsync(string credentialHolderId,
            CancellationToken cancellationToken);

        /// <summary>
        /// Takes authorization ids rather than a credential holder and answers with a
        /// DoorsAndDoorGroupsForAuthorizationsInfo.
        /// </summary>
        Task<DoorsAndDoorGroupsForAuthorizationsInfo> GetNumberOfDoorsAndDoorGroupsForAuthorizationsInfoAsync(
            IReadOnlyList<Guid> authorizationIds, CancellationToken cancellationToken);
    }
}
