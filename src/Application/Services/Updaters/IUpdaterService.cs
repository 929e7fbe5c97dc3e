/*
 * Declares updater operations keyed by integer ids: listing all, querying a given set of ids,
 * adding and updating from broker payloads, deleting, and marking an updater initialized.
 */
using Ixdalin.OSSSO.Domain.AggregatesModel;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Payloads = Ixdalin.MessageBroker.Contracts.Payloads;

namespace Ixdalin.OSSSO.Application.Services.Updaters
{
    public interface IUpdaterService
    {
        Task<List<Updater>> GetAllAsync(CancellationToken cancellationToken);
        /// <summary>
        /// Accepts any number of ids and returns a list, so one call covers many updaters.
        /// </summary>
        Task<List<Updater>> QueryAsync(IList<int> ids, CancellationToken cancellationToken);
        Task<Updater> AddAsync(Payloads.Updater updaterToAdd, CancellationToken cancellationToken);
        Task<Updater> UpdateAsync(Payloads.Updater updaterToUpdate, CancellationToken cancellationToken);
        Task<Updater> DeleteAsync(int id, CancellationToken cancellationToken);
        /// <summary>
        /// Identifies the updater by its IP endpoint rather than by its integer id.
        /// </summary>
        Task MarkUpdaterAsInitializedAsync(IPEndPoint ipEndPoint, CancellationToken cancellationToken);
    }
}
