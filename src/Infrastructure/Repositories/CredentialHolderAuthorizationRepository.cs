using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.OSSSO.Domain.AggregatesModel;
using Ixdalin.OSSSO.Domain.Common;
using Microsoft.EntityFrameworkCore;

namespace Ixdalin.OSSSO.Infrastructure.Repositories
{
    public class CredentialHolderAuthorizationRepository : ICredentialHolderAuthorizationsRepository
    {
        private readonly OssSoContext _context;

        public CredentialHolderAuthorizationRepository(OssSoContext context)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
        }

        public IUnitOfWork UnitOfWork => _context;

        /// <summary>
        /// Unlike AuthorizationRepository, this loads no sites behind the doors and groups.
        /// </summary>
        private IQueryable<CredentialHolderAuthorization> Holders => _context.CredentialHolderAuthorizations
            .Include(c => c.AuthorizationAssignments).ThenInclude(a => a.Authorization).ThenInclude(a => a.Doors).ThenInclude(d => d.Door)
            .Include(c => c.AuthorizationAssignments).ThenInclude(a => a.Authorization).ThenInclude(a => a.Doors).ThenInclude(d => d.Schedule)
            .Include(c => c.AuthorizationAssignments).ThenInclude(a => a.Authorization).ThenInclude(a => a.DoorGroups).ThenInclude(g => g.DoorGroup)
            .Include(c => c.AuthorizationAssignments).ThenInclude(a => a.Authorization).ThenInclude(a => a.DoorGroups).ThenInclude(g => g.Schedule);

        /// <summary>
        /// A null id returns every record.
        /// </summary>
        public Task<List<CredentialHolderAuthorization>> QueryAsync(Guid? id, CancellationToken cancellationToken)
            => Holders.Where(c => id == null || c.Id == id).ToListAsync(cancellationToken);

        public Task<CredentialHolderAuthorization> FindAsync(string credentialHolderId, CancellationToken cancellationToken)
            => Holders.FirstOrDefaultAsync(c => c.CredentialHolderId == credentialHolderId, cancellationToken);

        public Task<CredentialHolderAuthorization> FindAsync(Guid id, CancellationToken cancellationToken)
            => Holders.FirstOrDefaultAsync(c => c.Id == id, cancellationToken);

        public Task<bool> HasCredentialHolderIdAsync(string credentialHolderId, CancellationToken cancellationToken)
            => _context.CredentialHolderAuthorizations.AnyAsync(c => c.CredentialHolderId == credentialHolderId, cancellationToken);

        public Task<bool> HasCredentialHolderAuthorizationIdAsync(Guid id, CancellationToken cancellationToken)
            => _context.CredentialHolderAuthorizations.AnyAsync(c => c.Id == id, cancellationToken);

        public async Task<bool> HasValidAuthorizationsAsync(CredentialHolderAuthorization credentialHolderAuthorization, CancellationToken cancellationToken)
        {
            // Distinct keeps a repeated id from being expected twice. Example: assignments to A,
            // A, B give ids [A, B]; if both exist, found is 2 and the result is true. No
            // assignments gives 0 == 0, which is true.
            var ids = credentialHolderAuthorization.AuthorizationAssignments.Select(a => a.AuthorizationId).Distinct().ToList();
            var found = await _context.Authorizations.CountAsync(a => ids.Contains(a.Id), cancellationToken);
            return found == ids.Count;
        }

        public Task<List<CredentialHolderAuthorization>> GetByAuthorizationIdAsync(Guid authorizationId, CancellationToken cancellationToken)
            => Holders.Where(c => c.AuthorizationAssignments.Any(a => a.AuthorizationId == authorizationId)).ToListAsync(cancellationToken);

        public CredentialHolderAuthorization Add(CredentialHolderAuthorization credentialHolderAuthorization)
            => _context.CredentialHolderAuthorizations.Add(credentialHolderAuthorization).Entity;

        /// <summary>
        /// The stored record takes the values and the authorization ids of the given one.
        /// </summary>
        public async Task UpdateAsync(CredentialHolderAuthorization credentialHolderAuthorization, CancellationToken cancellationToken)
        {
            // FirstAsync throws InvalidOperationException when no stored record has this id.
            var stored = await _context.CredentialHolderAuthorizations.Include(c => c.AuthorizationAssignments)
                .FirstAsync(c => c.Id == credentialHolderAuthorization.Id, cancellationToken);
            // The given object is already the tracked one, so its changes are tracked as they are.
            if (ReferenceEquals(stored, credentialHolderAuthorization))
            {
                return;
            }

            _context.Entry(stored).CurrentValues.SetValues(credentialHolderAuthorization);
            var ids = credentialHolderAuthorization.AuthorizationAssignments.Select(a => a.AuthorizationId).Distinct().ToList();
            // Assignments are merged instead of replaced, so kept rows are not inserted again
            // against the pair key. Example: stored {A, B} and given {B, C} drop A, keep B, and
            // add C.
            stored.AuthorizationAssignments.RemoveAll(a => !ids.Contains(a.AuthorizationId));
            // This runs after the removal, so ids already stored are not added twice.
            stored.AuthorizationAssignments.AddRange(ids
                .Where(id => stored.AuthorizationAssignments.All(a => a.AuthorizationId != id))
                .Select(id => new AuthorizationAssignment { CredentialHolderAuthorizationId = stored.Id, AuthorizationId = id }));
        }

        public void Delete(CredentialHolderAuthorization credentialHolderAuthorization)
            => _context.CredentialHolderAuthorizations.Remove(credentialHolderAuthorization);
    }
}
