/*
 * Contract for querying, adding, updating and deleting Authorization aggregates asynchronously;
 * the query takes an optional id, while add, update and delete each return an Authorization.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.OSSSO.Domain.AggregatesModel;

namespace Ixdalin.OSSSO.Application.Services.Authorizations
{
    public interface IAuthorizationsService
    {
        Task<List<Authorization>> QueryAsync(Guid? id, CancellationToken cancellationToken);

        Task<Authorization> AddAsync(Authorization authorizationToAdd, CancellationToken cancellationToken);

        Task<Authorization> UpdateAsync(Authorization authorizationToUpdate, CancellationToken cancellationToken);

        Task<Authorization> DeleteAsync(Guid id, CancellationToken cancellationToken);
    }
}
