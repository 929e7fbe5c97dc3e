/*
 * Contract for querying, adding, updating and deleting door groups; add and update take the
 * message broker's DoorGroup payload and return the domain DoorGroup aggregate, while query and
 * delete work with Guid ids.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.OSSSO.Domain.AggregatesModel;

namespace Ixdalin.OSSSO.Application.Services.DoorGroups
{
    public interface IDoorGroupsService
    {
        Task<List<DoorGroup>> QueryAsync(Guid? id, CancellationToken cancellationToken);

        Task<DoorGroup> AddAsync(Ixdalin.MessageBroker.Contracts.Payloads.DoorGroup doorGroupToAdd,
            CancellationToken cancellationToken);

        Task<DoorGroup> UpdateAsync(Ixdalin.MessageBroker.Contracts.Payloads.DoorGroup doorGroupToUpdate,
            CancellationToken cancellationToken);

        Task<DoorGroup> DeleteAsync(Guid id, CancellationToken cancellationToken);
    }
}
