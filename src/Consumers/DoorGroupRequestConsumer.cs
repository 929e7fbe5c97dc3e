/*
 * Answers broker requests that list, add, update and delete door groups, using the door groups
 * service and AutoMapper. Each handler takes the message from the consume context, calls the
 * service, maps the domain DoorGroup to the broker payload type, and responds. The add, update and
 * delete handlers turn DomainException into an ErrorResponse with its code and message. The list
 * handler has no such catch.
 */
using AutoMapper;
using Ixdalin.MessageBroker.Contracts.RequestResponse;
using Ixdalin.MessageBroker.Contracts.RequestResponse.OssSo.DoorGroups;
using Ixdalin.OSSSO.Application.Services.DoorGroups;
using Ixdalin.OSSSO.Domain.AggregatesModel;
using Ixdalin.OSSSO.Domain.Exceptions;
using Ixdalin.OSSSO.Models;
using MassTransit;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Ixdalin.OSSSO.Consumers
{
    /// <summary>
    /// MassTransit sends each of the four door group request contracts to the Consume overload
    /// whose context type matches it.
    /// </summary>
    public class DoorGroupRequestConsumer :
        IConsumer<IDoorGroupsRequest>,
        IConsumer<IAddDoorGroupRequest>,
        IConsumer<IUpdateDoorGroupRequest>,
        IConsumer<IDeleteDoorGroupRequest>
    {
        private readonly IDoorGroupsService _doorGroupsService;
        private readonly IMapper _mapper;
        private readonly ILogger<DoorGroupRequestConsumer> _logger;

        public DoorGroupRequestConsumer(
            IDoorGroupsService doorGroupsService,
            IMapper mapper,
            ILogger<DoorGroupRequestConsumer> logger)
        {
            // Null dependencies are rejected here, so the handlers can use the fields without null
            // checks.
            _doorGroupsService = doorGroupsService ?? throw new ArgumentNullException(nameof(doorGroupsService));
            _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public async Task Consume(ConsumeContext<IDoorGroupsRequest> context)
        {
            // If the context or its message is null, the handler logs a warning and returns
            // without any reply.
            IDoorGroupsRequest message = context?.Message;
            if (message == null)
            {
                _logger.LogWarning("{RequestType} message is empty",
                    nameof(IDoorGroupsRequest));
                return;
            }

            // message.Id is passed straight to QueryAsync. Any filtering, or an empty result, is
            // decided by the service, and an empty list produces a reply with no door groups.
            List<DoorGroup> doorGroupList = await _doorGroupsService.QueryAsync(message.Id, context.CancellationToken);
            IEnumerable<Ixdalin.MessageBroker.Contracts.Payloads.DoorGroup> data = _mapper.Map<IEnumerable<Ixdalin.MessageBroker.Contracts.Payloads.DoorGroup>>(doorGroupList);
            var response = new DoorGroupsResponse(data);

            await context.RespondAsync(response);
        }

        public async Task Consume(ConsumeContext<IAddDoorGroupRequest> context)
        {
            IAddDoorGroupRequest message = context?.Message;
            if (message == null)
            {
                _logger.LogWarning("{RequestType} message is empty",
                    nameof(IAddDoorGroupRequest));
                return;
            }

            // Only DomainException is turned into an ErrorResponse. Other exceptions propagate out
            // of the handler to MassTransit.
            try
            {
                // The message's DoorGroup is handed to AddAsync as received, without an AutoMapper
                // step. Only the result is mapped back.
                DoorGroup doorGroup = await _doorGroupsService.AddAsync(message.DoorGroup, context.CancellationToken);
                Ixdalin.MessageBroker.Contracts.Payloads.DoorGroup dataItem = _mapper.Map<Ixdalin.MessageBroker.Contracts.Payloads.DoorGroup>(doorGroup);
                var response = new DoorGroupModifiedResponse(dataItem);

                await context.RespondAsync(response);
            }
            catch (DomainException ex)
            {
                await context.RespondAsync(new ErrorResponse(ex.ErrorCode, ex.Message));
            }
        }

        public async Task Consume(ConsumeContext<IUpdateDoorGroupRequest> context)
        {
            IUpdateDoorGroupRequest message = context?.Message;
            if (message == null)
            {
                _logger.LogWarning("{RequestType} message is empty",
                    nameof(IUpdateDoorGroupRequest));
                return;
            }

            try
            {
                // As with adding, the incoming DoorGroup goes to the service without mapping, and
                // the returned aggregate is mapped for the reply.
                DoorGroup doorGroup = await _doorGroupsService.UpdateAsync(message.DoorGroup, context.CancellationToken);
                Ixdalin.MessageBroker.Contracts.Payloads.DoorGroup dataItem = _mapper.Map<Ixdalin.MessageBroker.Contracts.Payloads.DoorGroup>(doorGroup);
                var response = new DoorGroupModifiedResponse(dataItem);

                await context.RespondAsync(response);
            }
            catch (DomainException ex)
            {
                await context.RespondAsync(new ErrorResponse(ex.ErrorCode, ex.Message));
            }
        }

        public async Task Consume(ConsumeContext<IDeleteDoorGroupRequest> context)
        {
            IDeleteDoorGroupRequest message = context?.Message;
            if (message == null)
            {
                _logger.LogWarning("{RequestType} message is empty",
                    nameof(IDeleteDoorGroupRequest));
                return;
            }

            try
            {
                // Deletion is keyed only by message.Id. The reply carries the mapped DoorGroup
                // that the service returns.
                DoorGroup doorGroup = await _doorGroupsService.DeleteAsync(message.Id, context.CancellationToken);
                Ixdalin.MessageBroker.Contracts.Payloads.DoorGroup dataItem = _mapper.Map<Ixdalin.MessageBroker.Contracts.Payloads.DoorGroup>(doorGroup);
                // A null mapped result makes this constructor throw ArgumentNullException, which
                // the DomainException catch does not handle.
                var response = new DoorGroupModifiedResponse(dataItem);

                await context.RespondAsync(response);
            }
            catch (DomainException ex)
            {
                await context.RespondAsync(new ErrorResponse(ex.ErrorCode, ex.Message));
            }
        }

        #region private data structures

        /// <summary>
        /// The sequence is copied with ToList into a read-only list, and a null sequence throws
        /// ArgumentNullException.
        /// </summary>
        private class DoorGroupsResponse : IDoorGroupsResponse
        {
            public DoorGroupsResponse(IEnumerable<Ixdalin.MessageBroker.Contracts.Payloads.DoorGroup> doorGroups)
            {
                DoorGroups = (doorGroups ?? throw new ArgumentNullException(nameof(doorGroups))).ToList();
            }

            public IReadOnlyList<Ixdalin.MessageBroker.Contracts.Payloads.DoorGroup> DoorGroups { get; }
        }
        /// <summary>
        /// Used for the add, update and delete replies. The constructor rejects a null door group.
        /// </summary>
        private class DoorGroupModifiedResponse : IDoorGroupModifiedResponse
        {
            public DoorGroupModifiedResponse(Ixdalin.MessageBroker.Contracts.Payloads.DoorGroup doorGroup)
            {
                DoorGroup = doorGroup ?? throw new ArgumentNullException(nameof(doorGroup));
            }

            public Ixdalin.MessageBroker.Contracts.Payloads.DoorGroup DoorGroup { get; }
        }
        #endregion
    }
}
