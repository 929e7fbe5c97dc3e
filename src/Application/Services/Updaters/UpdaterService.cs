/*
 * Stores and changes updaters. Message broker Updater payloads are turned into domain Updater
 * aggregates on add and update, deleted aggregates are removed, and an updater found by IP
 * endpoint can be marked as initialized. Each change goes through IUpdaterRepository and is
 * committed by one SaveEntitiesAsync call on its unit of work. Both imported namespaces define an
 * Updater type, so each use is written with its namespace.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.MessageBroker.Contracts.Payloads;
using Ixdalin.OSSSO.Domain.AggregatesModel;
using Ixdalin.OSSSO.Domain.Exceptions;

namespace Ixdalin.OSSSO.Application.Services.Updaters
{
    public class UpdaterService : IUpdaterService
    {
        private readonly IUpdaterRepository _repository;

        public UpdaterService(IUpdaterRepository repository)
        {
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        }
        
        /// <summary>
        /// Runs the same repository query as QueryAsync, with null as the id list.
        /// </summary>
        public Task<List<Domain.AggregatesModel.Updater>> GetAllAsync(CancellationToken cancellationToken)
        {
            return _repository.QueryAsync(null, cancellationToken);
        }
        
        public Task<List<Domain.AggregatesModel.Updater>> QueryAsync(IList<int> ids, CancellationToken cancellationToken)
        {
            return _repository.QueryAsync(ids, cancellationToken);
        }

        /// <summary>
        /// Only the payload's IP address, port, name and description are used; its Id is ignored
        /// here, and the new aggregate comes from Updater.Create.
        /// </summary>
        public async Task<Domain.AggregatesModel.Updater> AddAsync(MessageBroker.Contracts.Payloads.Updater updaterToAdd, CancellationToken cancellationToken)
        {
            if (updaterToAdd == null)
            {
                throw new ArgumentNullException(nameof(updaterToAdd));
            }
            
            // Create a new domain object

            var updater = Domain.AggregatesModel.Updater.Create(updaterToAdd.IPAddress, updaterToAdd.Port, updaterToAdd.Name, updaterToAdd.Description);
            
            // Add entity
            
            var createdUpdater = _repository.Add(updater);
            // The created entity is returned only after the save completes; if saving throws, the
            // exception reaches the caller and nothing is returned.
            await _repository.UnitOfWork.SaveEntitiesAsync(cancellationToken);

            return createdUpdater;
        }
        
        public async Task<Domain.AggregatesModel.Updater> UpdateAsync(MessageBroker.Contracts.Payloads.Updater updaterToUpdate, CancellationToken cancellationToken)
        {
            if (updaterToUpdate == null)
            {
                throw new ArgumentNullException(nameof(updaterToUpdate));
            }
            
            // Retrieve entity

            var updater = await _repository.FindAsync(updaterToUpdate.Id, cancellationToken);

            // A missing updater throws EntityNotFoundException instead of returning null, so
            // callers must handle the exception.
            if (updater == null)
            {
                throw new EntityNotFoundException($"There is no updater with id {updaterToUpdate.Id}");
            }
            
            // Update entity

            updater.Update(updaterToUpdate.IPAddress, updaterToUpdate.Port, updaterToUpdate.Name, updaterToUpdate.Description);
            
            // Only the payload's IP address, port, name and description reach the aggregate; the
            // payload's Id is used only for the lookup.
            _repository.Update(updater);
            await _repository.UnitOfWork.SaveEntitiesAsync(cancellationToken);
            return updater;
        }
        
        public async Task<Domain.AggregatesModel.Updater> DeleteAsync(int id, CancellationToken cancellationToken)
        {
            // Retrieve entity

            var updater = await _repository.FindAsync(id, cancellationToken);

            if (updater == null)
            {
                throw new EntityNotFoundException($"There is no updater with id {id}");
            }
            
            // Remove is called on the aggregate before the repository Delete and before the single
            // save below.
            updater.Remove();
            
            // Delete entity
            
            _repository.Delete(updater);
            await _repository.UnitOfWork.SaveEntitiesAsync(cancellationToken);
            return updater;
        }

        /// <summary>
        /// Finds the updater by endpoint rather than by id, and throws EntityNotFoundException when
        /// no updater matches.
        /// </summary>
        public async Task MarkUpdaterAsInitializedAsync(IPEndPoint ipEndPoint, CancellationToken cancellationToken)
        {
            if (ipEndPoint == null)
            {
                throw new ArgumentNullException(nameof(ipEndPoint));
            }

            var updater = await _repository.FindByIpEndPointAsync(ipEndPoint, cancellationToken);

            if (updater == null)
            {
                throw new EntityNotFoundException($"There is no updater with IP end point {ipEndPoint}");
            }

            // Unlike the other changes, this method returns nothing; the updated aggregate is
            // saved and not handed back.
            updater.MarkAsInitialized();
            
            // Update entity
            
            _repository.Update(updater);
            await _repository.UnitOfWork.SaveEntitiesAsync(cancellationToken);
        }
    }
}
