/*
 * Answers broker requests about credential holder authorizations: it lists them, adds, updates and
 * deletes them, and reports door and door group counts for a set of authorization IDs. Each
 * handler first takes the message from the consume context, then calls the credential holder
 * authorization service, maps the domain result to broker payload types with AutoMapper, and
 * responds with one of the private response classes at the end of the class. The add, update,
 * delete and door-count handlers catch DomainException and reply with an ErrorResponse carrying
 * its code and message. The list handler has no catch, and its reply also includes every
 * authorization from the authorizations service.
 */
using AutoMapper;
using Ixdalin.MessageBroker.Contracts.RequestResponse;
using Ixdalin.MessageBroker.Contracts.RequestResponse.CredentialHolders;
using Ixdalin.OSSSO.Application.Services.Authorizations;
using Ixdalin.OSSSO.Application.Services.CredentialHolderAuthorizations;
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
    /// MassTransit sends each of the five request contracts to the Consume overload whose context
    /// type matches it.
    /// </summary>
    public class CredentialHolderAuthorizationRequestConsumer :
        IConsumer<ICredentialHolderAuthorizationsRequest>,
        IConsumer<IAddCredentialHolderAuthorizationsRequest>,
        IConsumer<IUpdateCredentialHolderAuthorizationsRequest>,
        IConsumer<IDeleteCredentialHolderAuthorizationsRequest>,
        IConsumer<IDoorsAndDoorGroupsForAuthorizationsInfoRequest>
    {
        /// <summary>
        /// These dependencies are set once in the constructor and never reassigned, so every
        /// request handled by an instance uses the same service, mapper and logger.
        /// </summary>
        private readonly ICredentialHoldersAuthorizationsService _credentialHolderAuthorizationService;
        private readonly IAuthorizationsService _authorizationsService;
        private readonly IMapper _mapper;
        private readonly ILogger<CredentialHolderAuthorizationRequestConsumer> _logger;

        /// <summary>
        /// A missing dependency fails here with ArgumentNullException, when the consumer is built,
        /// rather than later during a request.
        /// </summary>
        public CredentialHolderAuthorizationRequestConsumer(
            ICredentialHoldersAuthorizationsService credentialHolderAuthorizationsService,
            IAuthorizationsService authorizationsService,
            IMapper mapper,
            ILogger<CredentialHolderAuthorizationRequestConsumer> logger)
        {
            _credentialHolderAuthorizationService = credentialHolderAuthorizationsService ?? throw new ArgumentNullException(nameof(credentialHolderAuthorizationsService));
            _authorizationsService = authorizationsService ?? throw new ArgumentNullException(nameof(authorizationsService));
            _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Replies with matching credential holder authorizations together with the full
        /// authorization catalogue, so the requester can resolve authorization details without a
        /// second request.
        /// </summary>
        public async Task Consume(ConsumeContext<ICredentialHolderAuthorizationsRequest> context)
        {
            // A null context also ends up on the warning path. In that case the method returns
            // without calling RespondAsync, so the requester gets no reply from this handler.
            ICredentialHolderAuthorizationsRequest message = context?.Message;
            if (message == null)
            {
                _logger.LogWarning("{RequestType} message is empty",
                    nameof(ICredentialHolderAuthorizationsRequest));
                return;
            }

            // get credential holder authorizations from the service
            List<CredentialHolderAuthorization> credentialHolderAuthorizationList;
            // A non-empty CredentialHolderId takes precedence and message.Id is ignored. For
            // example, with CredentialHolderId "h1" the list holds at most one entry from
            // FindAsync. With an empty or null CredentialHolderId the query runs on message.Id
            // instead.
            if (!string.IsNullOrEmpty(message.CredentialHolderId))
            {
                CredentialHolderAuthorization dataItem = await _credentialHolderAuthorizationService.FindAsync(message.CredentialHolderId, context.CancellationToken);
                credentialHolderAuthorizationList = new List<CredentialHolderAuthorization>();
                // When FindAsync returns null the list stays empty, and the reply carries zero
                // authorizations rather than an error.
                if (dataItem != null)
                    credentialHolderAuthorizationList.Add(dataItem);
            }
            else
                credentialHolderAuthorizationList = await _credentialHolderAuthorizationService.QueryAsync(message.Id, context.CancellationToken);

            // transform response to contracts
            IEnumerable<Ixdalin.MessageBroker.Contracts.Payloads.CredentialHolderAuthorization> credentialHolderAuthorizations = _mapper.Map<IEnumerable<Ixdalin.MessageBroker.Contracts.Payloads.CredentialHolderAuthorization>>(credentialHolderAuthorizationList);

            // get the authorization infos
            List<Ixdalin.MessageBroker.Contracts.Payloads.AuthorizationInfo> authorizationInfos = await GetAuthorizationInfos();

            // The response constructor copies both sequences with ToList and throws
            // ArgumentNullException if either is null. No DomainException catch surrounds this
            // handler, so any such failure propagates to MassTransit.
            var response = new CredentialHolderAuthorizationsResponse(credentialHolderAuthorizations, authorizationInfos);
            await context.RespondAsync(response);
        }

        /// <summary>
        /// The incoming contract payload is mapped to the domain aggregate before AddAsync, and the
        /// stored result is mapped back to a contract payload for the reply.
        /// </summary>
        public async Task Consume(ConsumeContext<IAddCredentialHolderAuthorizationsRequest> context)
        {
            IAddCredentialHolderAuthorizationsRequest message = context?.Message;
            if (message == null)
            {
                _logger.LogWarning("{RequestType} message is empty",
                    nameof(IAddCredentialHolderAuthorizationsRequest));
                return;
            }

            // Only DomainException becomes an ErrorResponse. Any other exception, including an
            // ArgumentNullException from the response constructor, leaves the handler.
            try
            {
                var authorization = _mapper.Map<Ixdalin.OSSSO.Domain.AggregatesModel.CredentialHolderAuthorization>(message.CredentialHolderAuthorization);
                CredentialHolderAuthorization data = await _credentialHolderAuthorizationService.AddAsync(authorization, context.CancellationToken);
                Ixdalin.MessageBroker.Contracts.Payloads.CredentialHolderAuthorization dataItem = _mapper.Map<Ixdalin.MessageBroker.Contracts.Payloads.CredentialHolderAuthorization>(data);
                // If AddAsync returns null and the mapping yields null, this constructor throws
                // ArgumentNullException, which the catch below does not handle.
                var response = new CredentialHolderAuthorizationModifiedResponse(dataItem);

                await context.RespondAsync(response);
            }
            catch (DomainException ex)
            {
                await context.RespondAsync(new ErrorResponse(ex.ErrorCode, ex.Message));
            }
        }

        /// <summary>
        /// Follows the same map, call, map-back and respond steps as the add handler, but calls
        /// UpdateAsync, and DomainException is handled the same way.
        /// </summary>
        public async Task Consume(ConsumeContext<IUpdateCredentialHolderAuthorizationsRequest> context)
        {
            IUpdateCredentialHolderAuthorizationsRequest message = context?.Message;
            if (message == null)
            {
                _logger.LogWarning("{RequestType} message is empty",
                    nameof(IUpdateCredentialHolderAuthorizationsRequest));
                return;
            }

            try
            {
                var authorization = _mapper.Map<Ixdalin.OSSSO.Domain.AggregatesModel.CredentialHolderAuthorization>(message.CredentialHolderAuthorization);
                CredentialHolderAuthorization data = await _credentialHolderAuthorizationService.UpdateAsync(authorization, context.CancellationToken);
                Ixdalin.MessageBroker.Contracts.Payloads.CredentialHolderAuthorization dataItem = _mapper.Map<Ixdalin.MessageBroker.Contracts.Payloads.CredentialHolderAuthorization>(data);
                var response = new CredentialHolderAuthorizationModifiedResponse(dataItem);

                await context.RespondAsync(response);
            }
            catch (DomainException ex)
            {
                await context.RespondAsync(new ErrorResponse(ex.ErrorCode, ex.Message));
            }
        }

        /// <summary>
        /// Deletes either by credential holder or by record Id and replies with the mapped deleted
        /// item.
        /// </summary>
        public async Task Consume(ConsumeContext<IDeleteCredentialHolderAuthorizationsRequest> context)
        {
            IDeleteCredentialHolderAuthorizationsRequest message = context?.Message;
            if (message == null)
            {
                _logger.LogWarning("{RequestType} message is empty",
                    nameof(IDeleteCredentialHolderAuthorizationsRequest));
                return;
            }

            try
            {
                CredentialHolderAuthorization data;
                // if no object ID give, but credentialHolderId
                if (!string.IsNullOrEmpty(message.CredentialHolderId))
                    data = await _credentialHolderAuthorizationService.DeleteAsync(message.CredentialHolderId, context.CancellationToken);
                else
                    data = await _credentialHolderAuthorizationService.DeleteAsync(message.Id, context.CancellationToken);
                // The reply carries the item returned by DeleteAsync. A null result leads the
                // response constructor to throw ArgumentNullException outside the DomainException
                // catch.
                Ixdalin.MessageBroker.Contracts.Payloads.CredentialHolderAuthorization dataItem = _mapper.Map<Ixdalin.MessageBroker.Contracts.Payloads.CredentialHolderAuthorization>(data);
                var response = new CredentialHolderAuthorizationModifiedResponse(dataItem);

                await context.RespondAsync(response);
            }
            catch (DomainException ex)
            {
                await context.RespondAsync(new ErrorResponse(ex.ErrorCode, ex.Message));
            }
        }

        /// <summary>
        /// Passes message.AuthorizationIds to the service unchanged and replies with the mapped
        /// count information.
        /// </summary>
        public async Task Consume(ConsumeContext<IDoorsAndDoorGroupsForAuthorizationsInfoRequest> context)
        {
            IDoorsAndDoorGroupsForAuthorizationsInfoRequest message = context?.Message;
            if (message == null)
            {
                _logger.LogWarning("{RequestType} message is empty",
                    nameof(IDoorsAndDoorGroupsForAuthorizationsInfoRequest));
                return;
            }

            try
            {
                DoorsAndDoorGroupsForAuthorizationsInfo doorsAndDoorGroupsForAuthorizationsInfo = await _credentialHolderAuthorizationService.GetNumberOfDoorsAndDoorGroupsForAuthorizationsInfoAsync(message.AuthorizationIds, context.CancellationToken);
                var data = _mapper.Map<Ixdalin.MessageBroker.Contracts.Payloads.DoorsAndDoorGroupsForAuthorizationsInfo>(doorsAndDoorGroupsForAuthorizationsInfo);
                var response = new DoorsAndDoorGroupsForAuthorizationsInfoResponse(data);

                await context.RespondAsync(response);
            }
            catch (DomainException ex)
            {
                await context.RespondAsync(new ErrorResponse(ex.ErrorCode, ex.Message));
            }
        }

        /// <summary>
        /// Called once for every list request. Passing null as the filter lets the service decide
        /// what to return. Passing default instead of the request's token means this query is not
        /// cancelled when the consume context is.
        /// </summary>
        private async Task<List<Ixdalin.MessageBroker.Contracts.Payloads.AuthorizationInfo>> GetAuthorizationInfos()
        {
            List<Authorization> authorizations = await _authorizationsService.QueryAsync(null, default);
            return _mapper.Map<List<Ixdalin.MessageBroker.Contracts.Payloads.AuthorizationInfo>>(authorizations);
        }

        #region private data structures
        /// <summary>
        /// Both lists are copied at construction, so later changes to the source sequences do not
        /// affect what the reply carries.
        /// </summary>
        private class CredentialHolderAuthorizationsResponse : ICredentialHolderAuthorizationsResponse
        {
            public CredentialHolderAuthorizationsResponse(
                IEnumerable<Ixdalin.MessageBroker.Contracts.Payloads.CredentialHolderAuthorization> credentialHolderAuthorizations,
                IEnumerable<Ixdalin.MessageBroker.Contracts.Payloads.AuthorizationInfo> authorizationInfos)
            {
                CredentialHolderAuthorizations = (credentialHolderAuthorizations ?? throw new ArgumentNullException(nameof(credentialHolderAuthorizations))).ToList();
                AuthorizationInfos = (authorizationInfos ?? throw new ArgumentNullException(nameof(authorizationInfos))).ToList();
            }

            public IReadOnlyList<Ixdalin.MessageBroker.Contracts.Payloads.CredentialHolderAuthorization> CredentialHolderAuthorizations { get; }
            public IReadOnlyList<Ixdalin.MessageBroker.Contracts.Payloads.AuthorizationInfo> AuthorizationInfos { get; }
        }

        /// <summary>
        /// A null authorization is rejected at construction, so every modified reply carries an
        /// item.
        /// </summary>
        private class CredentialHolderAuthorizationModifiedResponse : ICredentialHolderAuthorizationsModifiedResponse
        {
            public CredentialHolderAuthorizationModifiedResponse(Ixdalin.MessageBroker.Contracts.Payloads.CredentialHolderAuthorization authorization)
            {
                CredentialHolderAuthorization = authorization ?? throw new ArgumentNullException(nameof(authorization));
            }
            public Ixdalin.MessageBroker.Contracts.Payloads.CredentialHolderAuthorization CredentialHolderAuthorization
            { get; }
        }

        private class DoorsAndDoorGroupsForAuthorizationsInfoResponse : IDoorsAndDoorGroupsForAuthorizationsInfoResponse
        {
            public DoorsAndDoorGroupsForAuthorizationsInfoResponse(Ixdalin.MessageBroker.Contracts.Payloads.DoorsAndDoorGroupsForAuthorizationsInfo doorsAndDoorGroupsForAuthorizationsInfo)
            {
                // Unlike the other response classes, this one accepts null, so a null mapping
                // result is sent as-is.
                DoorsAndDoorGroupsForAuthorizationsInfo = doorsAndDoorGroupsForAuthorizationsInfo;
            }
            public Ixdalin.MessageBroker.Contracts.Payloads.DoorsAndDoorGroupsForAuthorizationsInfo DoorsAndDoorGroupsForAuthorizationsInfo
            { get; }
        }
        #endregion
    }
}
