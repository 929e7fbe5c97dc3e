/*
 * Serves updater requests from MassTransit by calling IUpdaterService and replying to the
 * requester. Every handler drops an empty message with only a warning, calls the service with the
 * message's cancellation token, maps the returned updater or updaters to the Updater payload and
 * responds; add, update and delete answer a DomainException with an ErrorResponse instead. Unlike
 * the site consumer, incoming updater data reaches the service without going through the mapper.
 */
using AutoMapper;
using Ixdalin.MessageBroker.Contracts.Payloads;
using Ixdalin.MessageBroker.Contracts.RequestResponse;
using Ixdalin.MessageBroker.Contracts.RequestResponse.OssSo.Updaters;
using Ixdalin.OSSSO.Application.Services.Updaters;
using Ixdalin.OSSSO.Domain.Exceptions;
using Ixdalin.OSSSO.Models;
using MassTransit;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ixdalin.OSSSO.Consumers
{
    internal class UpdaterRequestConsumer : IConsumer<IGetUpdaterRequest>, IConsumer<IAddUpdaterRequest>,
        IConsumer<IUpdateUpdaterRequest>, IConsumer<IDeleteUpdaterRequest>
    {
        private readonly ILogger<UpdaterRequestConsumer> _logger;
        private readonly IMapper _mapper;
        private readonly IUpdaterService _updaterService;

        public UpdaterRequestConsumer(IMapper mapper, IUpdaterService updaterService,
            ILogger<UpdaterRequestConsumer> logger)
        {
            _updaterService = updaterService ?? throw new ArgumentNullException(nameof(updaterService));
            _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Get updaters
        /// </summary>
        public async Task Consume(ConsumeContext<IGetUpdaterRequest> context)
        {
            // Both a null context and a null message end here; nothing is sent back to the
            // requester.
            if (context?.Message == null)
            {
                _logger.LogWarning("{RequestType} message is empty", nameof(IGetUpdaterRequest));
                return;
            }

            // Ids is passed on as given, so how an empty or null list is treated is up to the
            // service; with no catch here, a DomainException from the query escapes instead of
            // becoming an ErrorResponse.
            var updaters = await _updaterService.QueryAsync(context.Message.Ids, context.CancellationToken);
            // Mapped to IList because GetUpdaterResponse exposes that type and stores the list it
            // receives without copying.
            var updaterPayloads = _mapper.Map<IList<Updater>>(updaters);
            var response = new GetUpdaterResponse(updaterPayloads);

            await context.RespondAsync(response);
        }

        /// <summary>
        /// Add updater
        /// </summary>
        public async Task Consume(ConsumeContext<IAddUpdaterRequest> context)
        {
            if (context?.Message == null)
            {
                _logger.LogWarning("{RequestType} message is empty", nameof(IAddUpdaterRequest));
                return;
            }

            try
            {
                // The contract's Updater is handed straight to the service; only the result is
                // mapped.
                var updater =
                    await _updaterService.AddAsync(context.Message.Updater, context.CancellationToken);
                var updaterPayload = _mapper.Map<Updater>(updater);
                var response = new UpdaterModifiedResponse(updaterPayload);

                await context.RespondAsync(response);
            }
            catch (DomainException ex)
            {
                // ErrorCode and Message from the domain exception are returned to the caller;
                // other exceptions are not caught.
                await context.RespondAsync(new ErrorResponse(ex.ErrorCode, ex.Message));
            }
        }

        /// <summary>
        /// Update updater
        /// </summary>
        public async Task Consume(ConsumeContext<IUpdateUpdaterRequest> context)
        {
            if (context?.Message == null)
            {
                _logger.LogWarning("{RequestType} message is empty", nameof(IUpdateUpdaterRequest));
                return;
            }

            try
            {
                var updater =
                    await _updaterService.UpdateAsync(context.Message.Updater, context.CancellationToken);
                var updaterPayload = _mapper.Map<Updater>(updater);
                var response = new UpdaterModifiedResponse(updaterPayload);

                await context.RespondAsync(response);
            }
            catch (DomainException ex)
            {
                await context.RespondAsync(new ErrorResponse(ex.ErrorCode, ex.Message));
            }
        }

        /// <summary>
        /// Delete updater
        /// </summary>
        public async Task Consume(ConsumeContext<IDeleteUpdaterRequest> context)
        {
            if (context?.Message == null)
            {
                _logger.LogWarning("{RequestType} message is empty", nameof(IDeleteUpdaterRequest));
                return;
            }

            try
            {
                // A null result from DeleteAsync maps to null and makes UpdaterModifiedResponse
                // throw ArgumentNullException, which this catch does not handle.
                var updater =
                    await _updaterService.DeleteAsync(context.Message.Id, context.CancellationToken);
                var updaterPayload = _mapper.Map<Updater>(updater);
                var response = new UpdaterModifiedResponse(updaterPayload);

                await context.RespondAsync(response);
            }
            catch (DomainException ex)
            {
                await context.RespondAsync(new ErrorResponse(ex.ErrorCode, ex.Message));
            }
        }

        #region *** Response Models ***

        private class GetUpdaterResponse : IGetUpdaterResponse
        {
            public GetUpdaterResponse(IList<Updater> updaters)
            {
                // Null is rejected so the response never carries a missing list; an empty list is
                // allowed.
                Updaters = updaters ?? throw new ArgumentNullException(nameof(updaters));
            }

            public IList<Updater> Updaters { get; }
        }

        private class UpdaterModifiedResponse : IUpdaterModifiedResponse
        {
            public UpdaterModifiedResponse(Updater updater)
            {
                // Rejecting null keeps every modified response carrying the updater that was
                // added, changed or removed.
                Updater = updater ?? throw new ArgumentNullException(nameof(updater));
            }

            public Updater Updater { get; }
        }

        #endregion
    }
}
