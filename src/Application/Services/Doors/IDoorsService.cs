/*
 * Declares the contract for querying, adding, updating and deleting doors, taking message-broker
 * door payloads as input and returning domain Door aggregates.
 */
using Ixdalin.OSSSO.Domain.AggregatesModel;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Payloads = Ixdalin.MessageBroker.Contracts.Payloads;

namespace Ixdalin.OSSSO.Application.Services.Doors
{
    public interface IDoorsService
    {
        /// <summary>
        /// The id is nullable, so a caller may query without naming a single door, and the result
        /// is a list either way.
        /// </summary>
        Task<List<Door>> QueryAsync(Guid? id, CancellationToken cancellationToken);
        Task<Door> AddAsync(Payloads.Door doorToAdd, CancellationToken cancellationToken);
        Task<Door> UpdateAsync(Payloads.Door doorToUpdate, CancellationToken cancellationToken);
        Task<Door> DeleteAsync(Guid id, CancellationToken cancellationToken);
    }
}
