using System.Threading;
using System.Threading.Tasks;

namespace Ixdalin.OSSSO.Domain.Common
{
    public interface IUnitOfWork
    {
        /// <summary>
        /// Saves all changes, then publishes the domain events of the saved entities.
        /// </summary>
        Task<bool> SaveEntitiesAsync(CancellationToken cancellationToken = default);
    }

    public interface IRepository
    {
        IUnitOfWork UnitOfWork { get; }
    }
}
