/*
 * Answers request-response messages that query, add, update or delete authorizations. Each handler
 * reads the message, maps contract payloads to the domain Authorization with AutoMapper, calls
 * IAuthorizationsService with the context's cancellation token, maps the result back to
 * OssSoAuthorization and replies through the context. Add, update and delete reply with an
 * ErrorResponse when the service throws a DomainException. The query handler catches nothing, so
 * its exceptions escape to MassTransit. The private nested classes are the concrete reply objects
 * for the contract response interfaces.
 */
using AutoMapper;
using Ixdalin.MessageBroker.Contracts.Payloads;
using Ixdalin.MessageBroker.Contracts.RequestResponse.OssSo.Authorizations;
using Ixdalin.OSSSO.Application.Services.Authorizations;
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
    /// One instance consumes all four message types, so every handler shares the same service,
    /// mapper and logger.
    /// </summary>
    public class AuthorizationRequestConsumer : IConsumer<IAuthorizationsRequest>,
                                                IConsumer<IAddAuthorizationRequest>,
                                                IConsumer<IUpdateAuthorizationRequest>,
                                                IConsumer<IDeleteAuthorizationRequest>
    {
        private readonly IAuthorizationsService _authorizationsService;
        private readonly IMapper _mapper;
        private readonly ILogger<AuthorizationRequestConsumer> _logger;

        public AuthorizationRequestConsumer(IAuthorizationsService authorizationsService, IMapper mapper, ILogger<AuthorizationRequestConsumer> logger)
        {
            // Each dependency is required; a null one fails at construction, not at the first
            // message.
            _authorizationsService = authorizationsService ?? throw new ArgumentNullException(nameof(authorizationsService));
            _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public async Task Consume(ConsumeContext<IAuthorizationsRequest> context)
        {
            // A null context or message logs a warning and returns without replying, so the
            // requester gets no answer from this consumer.
            var request = context?.Message;
            if (request == null)
            {
                _logger.LogWarning("{RequestType} message is empty", nameof(IAuthorizationsRequest));
                return;
            }

            // Fetches the authorizations for the request's Id, then maps the whole collection in
            // one Map call.
            var authorizations = await _authorizationsService.QueryAsync(request.Id, context.CancellationToken);
            var authorizationMessage = _mapper.Map<IEnumerable<OssSoAuthorization>>(authorizations);
            var authorizationResponse = new AuthorizationsResponse(authorizationMessage);
            await context.RespondAsync(authorizationResponse);
        }

        public async Task Consume(ConsumeContext<IAddAuthorizationRequest> context)
        {
            var request = context?.Message;
            if (request == null)
            {
                _logger.LogWarning("{RequestType} message is empty", nameof(IAddAuthorizationRequest));
                return;
            }

            // Only a DomainException thrown directly is caught here. A DomainException wrapped as
            // an inner exception, or any other exception, escapes the handler.
            try
            {
                var authorization = _mapper.Map<Authorization>(request.Authorization);
                var result = await _authorizationsService.AddAsync(authorization, context.CancellationToken);
                var resultMessage = _mapper.Map<OssSoAuthorization>(result);
                var response = new AuthorizationModifiedResponse(resultMessage);
                await context.RespondAsync(response);
            }
            catch (DomainException exception)
            {
                // The reply type differs on failure, so a requester must accept both
                // AuthorizationModifiedResponse and ErrorResponse.
                await context.RespondAsync<ErrorResponse>(new ErrorResponse(exception.ErrorCode, exception.Message));
            }
        }

        public async Task Consume(ConsumeContext<IUpdateAuthorizationRequest> context)
        {
            var request = context?.Message;
            if (request == null)
            {
                _logger.LogWarning("{RequestType} message is empty", nameof(IUpdateAuthorizationRequest));
                return;
            }

            try
            {
                // Same flow as add, except the mapped authorization goes to UpdateAsync.
                var authorization = _mapper.Map<Authorization>(request.Authorization);
                var result = await _authorizationsService.UpdateAsync(authorization, context.CancellationToken);
                var resultMessage = _mapper.Map<OssSoAuthorization>(result);
                var response = new AuthorizationModifiedResponse(resultMessage);
                await context.RespondAsync(response);
            }
            catch (DomainException exception)
            {
                await context.RespondAsync<ErrorResponse>(new ErrorResponse(exception.ErrorCode, exception.Message));
            }
        }

        public async Task Consume(ConsumeContext<IDeleteAuthorizationRequest> context)
        {
            var request = context?.Message;
            if (request == null)
            {
                _logger.LogWarning("{RequestType} message is empty", nameof(IDeleteAuthorizationRequest));
                return;
            }

            try
            {
                // Delete sends only the Id, and the authorization the service returns is mapped
                // and sent back as the modified item.
                var result = await _authorizationsService.DeleteAsync(request.Id, context.CancellationToken);

                var resultMessage = _mapper.Map<OssSoAuthorization>(result);
                var response = new AuthorizationModifiedResponse(resultMessage);
                await context.RespondAsync(response);
            }
            catch (DomainException exception)
            {
                await context.RespondAsync<ErrorResponse>(new ErrorResponse(exception.ErrorCode, exception.Message));
            }
        }

        private class AuthorizationsResponse : IAuthorizationsResponse
        {
            public AuthorizationsResponse(IEnumerable<OssSoAuthorization> authorizations)
            {
                // ToList runs a deferred mapped sequence once and stores a fixed list. A null
                // argument throws.
                Authorizations = (authorizations ?? throw new ArgumentNullException(nameof(authorizations))).ToList();
            }

            public IReadOnlyList<OssSoAuthorization> Authorizations { get; }
        }

        private class AuthorizationModifiedResponse : IAuthorizationModifiedResponse
        {
            public AuthorizationModifiedResponse(OssSoAuthorization authorization)
            {
                // A null mapped result throws ArgumentNullException. That is not a
                // DomainException, so the handler's catch does not turn it into an ErrorResponse.
                Authorization = authorization ?? throw new ArgumentNullException(nameof(authorization));
            }

            public OssSoAuthorization Authorization { get; }
        }
    }
}
