/*
 * Declares site operations: a list query, a single-site lookup, add, update, delete, and retrieval
 * of a default site, all working on domain Site aggregates.
 */
using Ixdalin.OSSSO.Domain.AggregatesModel;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Ixdalin.OSSSO.Application.Services.Sites
{
    public interface ISitesService
    {
        Task<List<Site>> QueryAsync(Guid? id, CancellationToken cancellationToken);
        Task<Site> FindAsync(Guid? id, CancellationToken cancellationToken);
        Task<Site> AddAsync(Site siteToAdd, CancellationToken cancellationToken);
        Task<Site> UpdateAsync(Site siteToUpdate, CancellationToken cancellationToken);
        Task<Site> DeleteAsync(Guid id, CancellationToken cancellationToken);
        /// <summary>
        /// Takes no id, so which site counts as the default is left to the implementation.
        /// </summary>
        Task<Site> GetDefaultSiteAsync(CancellationToken cancellationToken);
    }
}
