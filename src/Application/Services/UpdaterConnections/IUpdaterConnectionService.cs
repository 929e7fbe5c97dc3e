/*
 * Declares the lifecycle of updater connections: an initialization call, per-updater add, remove
 * and update, and a call that carries card-technology details.
 */
using Ixdalin.OSSSO.Domain.AggregatesModel;
using System.Threading;
using System.Threading.Tasks;

namespace Ixdalin.OSSSO.Application.Services.UpdaterConnections
{
    public interface IUpdaterConnectionService
    {
        Task InitializeAsync(CancellationToken cancellationToken);
        Task AddUpdaterAsync(Updater updater);
        /// <summary>
        /// Like UpdateCardTechnologyDetails, this returns void and runs synchronously, unlike the
        /// task-returning calls.
        /// </summary>
        void RemoveUpdater(Updater updater);
        Task UpdateUpdaterAsync(Updater updater);
        void UpdateCardTechnologyDetails(CardTechnologyDetails details);
    }
}
