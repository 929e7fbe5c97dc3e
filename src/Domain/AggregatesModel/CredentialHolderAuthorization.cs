/*
 * Holds one credential holder's authorizations through AuthorizationAssignment link rows, together
 * with an optional validity window and a card validity in hours. GetRemainingCardValidity combines
 * these into the lifetime of a card written now, reading the clock in UTC.
 * DoorsAndDoorGroupsForAuthorizationsInfo carries two counts. The repository interface looks
 * holders up by Guid, by holder id or by authorization, and answers existence checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Ixdalin.OSSSO.Domain.AggregatesModel
{
    /// <summary>
    /// The authorizations of one credential holder, with the window in which the holder's cards are
    /// valid and how many hours a written card stays valid.
    /// </summary>
    public class CredentialHolderAuthorization
    {
        public CredentialHolderAuthorization()
        {
        }

        public CredentialHolderAuthorization(string credentialHolderId, IEnumerable<Authorization> authorizations,
            DateTime? validFrom, DateTime? validUntil, int cardValidityHours)
        {
            Id = Guid.NewGuid();
            CredentialHolderId = credentialHolderId;
            ValidFrom = validFrom;
            ValidUntil = validUntil;
            CardValidityHours = cardValidityHours;
            // Each assignment copies the holder's new Id, which is why Id is set first. Assigning
            // it after this line would leave every link row with an empty Guid.
            AuthorizationAssignments = authorizations
                .Select(a => new AuthorizationAssignment { CredentialHolderAuthorizationId = Id, AuthorizationId = a.Id, Authorization = a })
                .ToList();
        }

        public Guid Id { get; set; }

        public string CredentialHolderId { get; set; }

        public DateTime? ValidFrom { get; set; }

        public DateTime? ValidUntil { get; set; }

        public int CardValidityHours { get; set; }

        public List<AuthorizationAssignment> AuthorizationAssignments { get; set; } = new List<AuthorizationAssignment>();

        /// <summary>
        /// Assignments whose Authorization object isn't loaded are skipped, so this can yield fewer
        /// entries than AuthorizationAssignments holds.
        /// </summary>
        public IEnumerable<Authorization> Authorizations => AuthorizationAssignments.Select(a => a.Authorization).Where(a => a != null);

        /// <summary>
        /// How long a card written now stays valid: the card validity hours, cut at the end of the
        /// holder's window; zero before the window opens or after it closes.
        /// </summary>
        public TimeSpan GetRemainingCardValidity()
        {
            var now = DateTime.UtcNow;
            // Before ValidFrom the result is zero, whatever CardValidityHours says.
            if (ValidFrom.HasValue && now < ToUniversal(ValidFrom.Value))
            {
                return TimeSpan.Zero;
            }

            var validity = TimeSpan.FromHours(CardValidityHours);
            // The window end caps the card validity. Example: with CardValidityHours 24 and
            // ValidUntil 10 hours from now, the result is 10 hours; with ValidUntil 30 hours away,
            // it stays 24 hours.
            if (ValidUntil.HasValue && ToUniversal(ValidUntil.Value) - now < validity)
            {
                validity = ToUniversal(ValidUntil.Value) - now;
            }

            // A ValidUntil already in the past gives a negative difference, and a negative
            // CardValidityHours gives a negative span; both are clamped to zero here.
            return validity > TimeSpan.Zero ? validity : TimeSpan.Zero;
        }

        /// <summary>
        /// Utc and Unspecified values are both taken as already UTC; only Local values are
        /// converted.
        /// </summary>
        private static DateTime ToUniversal(DateTime value) => value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : value;
    }

    public class AuthorizationAssignment
    {
        public Guid CredentialHolderAuthorizationId { get; set; }

        public Guid AuthorizationId { get; set; }

        public Authorization Authorization { get; set; }
    }

    public class DoorsAndDoorGroupsForAuthorizationsInfo
    {
        public int NumberOfDoorsAndDoorGroups { get; set; }

        public int MaxNumberOfDoorsAndDoorGroupsPerCard { get; set; }
    }

    public interface ICredentialHolderAuthorizationsRepository : Common.IRepository
    {
        /// <summary>
        /// Null id: all of them.
        /// </summary>
        Task<List<CredentialHolderAuthorization>> QueryAsync(Guid? id, CancellationToken cancellationToken);

        Task<CredentialHolderAuthorization> FindAsync(string credentialHolderId, CancellationToken cancellationToken);

        Task<CredentialHolderAuthorization> FindAsync(Guid id, CancellationToken cancellationToken);

        Task<bool> HasCredentialHolderIdAsync(string credentialHolderId, CancellationToken cancellationToken);

        Task<bool> HasCredentialHolderAuthorizationIdAsync(Guid id, CancellationToken cancellationToken);

        /// <summary>
        /// True when every assigned authorization exists.
        /// </summary>
        Task<bool> HasValidAuthorizationsAsync(CredentialHolderAuthorization credentialHolderAuthorization, CancellationToken cancellationToken);

        Task<List<CredentialHolderAuthorization>> GetByAuthorizationIdAsync(Guid authorizationId, CancellationToken cancellationToken);

        CredentialHolderAuthorization Add(CredentialHolderAuthorization credentialHolderAuthorization);

        Task UpdateAsync(CredentialHolderAuthorization credentialHolderAuthorization, CancellationToken cancellationToken);

        void Delete(CredentialHolderAuthorization credentialHolderAuthorization);
    }
}
