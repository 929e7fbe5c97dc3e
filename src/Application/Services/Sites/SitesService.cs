using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.OSSSO.Domain.AggregatesModel;
using Ixdalin.OSSSO.Domain.Exceptions;

namespace Ixdalin.OSSSO.Application.Services.Sites
{
    /// <summary>
    /// Site persistence; adding and updating first enforce a unique OSS-SO id, at least one hour of
    /// card validity and a set card technology type.
    /// </summary>
    public class SitesService : ISitesService
    {
        private readonly ISiteRepository _repository;

        public SitesService(ISiteRepository repository)
        {
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        }
        
        public Task<List<Site>> QueryAsync(Guid? id, CancellationToken cancellationToken)
        {
            return _repository.QueryAsync(id, cancellationToken);
        }

        public Task<Site> FindAsync(Guid? id, CancellationToken cancellationToken)
        {
            // A missing id stands for the default site.
            if (!id.HasValue)
            {
                return GetDefaultSiteAsync(cancellationToken);
            }

            return _repository.FindAsync(id.Value, cancellationToken);
        }

        public async Task<Site> AddAsync(Site siteToAdd, CancellationToken cancellationToken)
        {
            if (siteToAdd == null)
            {
                throw new ArgumentNullException(nameof(siteToAdd));
            }
            
            // Set to new entity to avoid ID update from service
            
            siteToAdd.NewSite();

            // Check general domain constraints
            
            await CheckGeneralDomainConstraintsAsync(siteToAdd, cancellationToken);
            
            // Add entity
            
            var createdSite = _repository.Add(siteToAdd);
            await _repository.UnitOfWork.SaveEntitiesAsync(cancellationToken);

            return createdSite;
        }

        public async Task<Site> UpdateAsync(Site siteToUpdate, CancellationToken cancellationToken)
        {
            if (siteToUpdate == null)
            {
                throw new ArgumentNullException(nameof(siteToUpdate));
            }
            
            // Retrieve entity

            var site = await _repository.FindAsync(siteToUpdate.Id, cancellationToken);

            if (site == null)
            {
                throw new EntityNotFoundException($"There is no site with id {siteToUpdate.Id}");
            }
            
            // Check general domain constraints
            
            await CheckGeneralDomainConstraintsAsync(siteToUpdate, cancellationToken);
            
            // Update entity

            site.Update(siteToUpdate);
            
            _repository.Update(site);
            await _repository.UnitOfWork.SaveEntitiesAsync(cancellationToken);
            return site;
        }

        public async Task<Site> DeleteAsync(Guid id, CancellationToken cancellationToken)
        {
            // Retrieve entity

            var site = await _repository.FindAsync(id, cancellationToken);

            if (site == null)
            {
                throw new EntityNotFoundException($"There is no site with id {id}");
            }
            
            // Delete entity
            
            _repository.Delete(site);
            await _repository.UnitOfWork.SaveEntitiesAsync(cancellationToken);
            return site;
        }

        /// <summary>
        /// The first site returned counts as the default; null when no site exists.
        /// </summary>
        public async Task<Site> GetDefaultSiteAsync(CancellationToken cancellationToken)
        {
            var sites = await QueryAsync(null, cancellationToken);
            
            // Site is added when it is not already existing

            return sites.FirstOrDefault();
        }

        private async Task CheckGeneralDomainConstraintsAsync(Site siteToCheck, CancellationToken cancellationToken)
        {
            // Since OSS-SO ID is combination of "residence" and "system number" it is important to ensure this number is always unique
            // If ID is already existing for another site (based on update) or if a site is to be created

            var existingSiteById = await _repository.GetBySiteIdAsync(siteToCheck.OssSoId, cancellationToken);
            
            // The same id on the same site is allowed, so saving a site without changing its id
            // passes this check.
            if (existingSiteById != null && existingSiteById.Id != siteToCheck.Id)
            {
                throw new EntityAlreadyExistsException($"There is already a site with site id {siteToCheck.OssSoId}");
            }

            if (siteToCheck.CardValidityHours < 1)
            {
                throw new InvalidRequestException("The cards need to be valid for at least one hour");
            }

            if (siteToCheck.CardTechnologyDetails.Type == CardTechnologyType.NotSet)
            {
                throw new InvalidRequestException("You must provide a card technology type!");
            }
        }
    }
}
