/*
 * Answers four door request messages from the bus: a query by id, plus add, update and delete of a
 * single door. Each handler reads the message from the MassTransit context. If the message is
 * missing, the handler logs a warning and returns without replying. Otherwise it calls the
 * matching IDoorsService method with the context's cancellation token, maps the result to the
 * contract Door type with AutoMapper and replies through RespondAsync. The three changing handlers
 * reply with an ErrorResponse built from a DomainException's code and message instead. The query
 * handler catches nothing, so its exceptions leave Consume.
 */
using AutoMapper;
using Ixdalin.MessageBroker.Contracts.Payloads;
using Ixdalin.MessageBroker.Contracts.RequestResponse;
using Ixdalin.MessageBroker.Contracts.RequestResponse.OssSo.Doors;
using Ixdalin.OSSSO.Application.Services.Doors;
using Ixdalin.OSSSO.Domain.Exceptions;
using Ixdalin.OSSSO.Models;
using MassTransit;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Ixdalin.OSSSO.Consumers
{
    /// <summary>
    /// One instance serves all four message types; MassTransit calls the Consume overload whose
    /// ConsumeContext type matches the incoming message.
    /// </summary>
    public class DoorRequestConsumer
        : IConsumer<IDoorsRequest>,
          IConsumer<IAddDoorRequest>,
          IConsumer<IUpdateDoorRequest>,
          IConsumer<IDeleteDoorRequest>
    {
        private readonly IDoorsService _doorsService;
        private readonly IMapper _mapper;
        private readonly ILogger<DoorRequestConsumer> _logger;

        public DoorRequestConsumer(
            IDoorsService doorsService,
            IMapper mapper,
            ILogger<DoorRequestConsumer> logger)
        {
            // All three dependencies are required, so a null one fails at construction rather than
            // at the first message.
            _doorsService = doorsService ?? throw new ArgumentNullException(nameof(doorsService));
            _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public async Task Consume(ConsumeContext<IDoorsRequest> context)
        {
            // The null-conditional also covers a null context: request is then null and the
            // warning path returns before context is used again.
            var request = context?.Message;

            if (request is null)
            {
                _logger.LogWarning("{RequestType} message is empty", nameof(IDoorsRequest));
                return;
            }

            // The request id goes to the service unchanged; an empty result becomes an empty Doors
            // list in the reply.
            var doors = await _doorsService.QueryAsync(request.Id, context.CancellationToken);
            var payload = _mapper.Map<IEnumerable<Door>>(doors);
            var response = new DoorsResponse(payload);
            await context.RespondAsync(response);
        }

        public async Task Consume(ConsumeContext<IAddDoorRequest> context)
        {
            var request = context?.Message;

            if (request is null)
            {
                _logger.LogWarning("{RequestType} message is empty", nameof(IAddDoorRequest));
                return;
            }
            try
            {
                // request.Door is handed to the service without mapping, and the requester gets
                // back the door the service returns, not the one it sent.
                var modifiedDoor = await _doorsService.AddAsync(request.Door, context.CancellationToken);
                var payloadModified = _mapper.Map<Door>(modifiedDoor);
                var response = new DoorModifiedResponse(payloadModified);
                await context.RespondAsync(response);
            }
            catch (DomainException e)
            {
                // Only DomainException becomes a reply here; any other exception is not caught and
                // leaves Consume.
                await context.RespondAsync(new ErrorResponse(e.ErrorCode, e.Message));
            }
        }

        public async Task Consume(ConsumeContext<IUpdateDoorRequest> context)
        {
            var request = context?.Message;

            if (request is null)
            {
                _logger.LogWarning("{RequestType} message is empty", nameof(IUpdateDoorRequest));
                return;
            }

            try
            {
                var modifiedDoor = await _doorsService.UpdateAsync(request.Door, context.CancellationToken);
                var payloadModified = _mapper.Map<Door>(modifiedDoor);
                var response = new DoorModifiedResponse(payloadModified);
                await context.RespondAsync(response);
            }
            catch (DomainException e)
            {
                await context.RespondAsync(new ErrorResponse(e.ErrorCode, e.Message));
            }
        }

        public async Task Consume(ConsumeContext<IDeleteDoorRequest> context)
        {
            var request = context?.Message;

            if (request is null)
            {
                _logger.LogWarning("{RequestType} message is empty", nameof(IDeleteDoorRequest));
                return;
            }

            try
            {
                // Delete also replies with a DoorModifiedResponse, carrying the mapped door that
                // DeleteAsync returns.
                var modifiedDoor = await _doorsService.DeleteAsync(request.Id, context.CancellationToken);
                var payloadModified = _mapper.Map<Door>(modifiedDoor);
                var response = new DoorModifiedResponse(payloadModified);
                await context.RespondAsync(response);
            }
            catch (DomainException e)
            {
                await context.RespondAsync(new ErrorResponse(e.ErrorCode, e.Message));
            }
        }

        /// <summary>
        /// ToList copies the mapped sequence so the reply holds a fixed list; a null sequence
        /// throws ArgumentNullException in the query handler, outside any catch.
        /// </summary>
        private class DoorsResponse : IDoorsResponse
        {
            public DoorsResponse(IEnumerable<Door> doors)
            {
                Doors = (doors ?? throw new ArgumentNullException(nameof(doors))).ToList();
            }

            public IReadOnlyList<Door> Doors { get; }
        }

        private class DoorModifiedResponse : IDoorModifiedResponse
        {
            public DoorModifiedResponse(Door door)
            {
                // A null mapped door throws ArgumentNullException, which the handlers'
                // DomainException catch does not take, so it leaves Consume.
                Door = door ?? throw new ArgumentNullException(nameof(door));
            }

            public Door Door { get; }
        }
    }
}
