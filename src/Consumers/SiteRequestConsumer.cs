/*
 * Answers site requests arriving over MassTransit by calling ISitesService and replying to the
 * sender with RespondAsync. Each Consume method follows the same path: drop an empty message with
 * a warning, map contract data to the domain Site where needed, call the service with the
 * message's cancellation token, then wrap the result in one of the private response classes below.
 * Add, update, delete and info requests turn DomainException into an ErrorResponse, while the list
 * query does not. The consumer keeps no state of its own between messages beyond its injected
 * services.
 */
using AutoMapper;
using Ixdalin.MessageBroker.Contracts.Payloads;
using Ixdalin.MessageBroker.Contracts.RequestResponse;
using Ixdalin.MessageBroker.Contracts.RequestResponse.OssSo.Sites;
using Ixdalin.MessageBroker.Contracts.RequestResponse.Sites;
using Ixdalin.OSSSO.Application.Services.Sites;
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
    public class SiteRequestConsumer : IConsumer<ISitesRequest>, IConsumer<IAddSiteRequest>, IConsumer<IUpdateSiteRequest>,
        IConsumer<IDeleteSiteRequest>, IConsumer<ISitesInfoRequest>
    {
        private readonly ISitesService _sitesService;
        private readonly IMapper _mapper;
        private readonly ILogger<SiteRequestConsumer> _logger;

        public SiteRequestConsumer(ISitesService sitesService, IMapper mapper, ILogger<SiteRequestConsumer> logger)
        {
            _sitesService = sitesService ?? throw new ArgumentNullException(nameof(sitesService));
            _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public async Task Consume(ConsumeContext<ISitesRequest> context)
        {
            // A missing message is only logged; no response is sent, so the caller's request
            // client gets no reply for it.
            var request = context?.Message;
            if (request == null)
            {
                _logger.LogWarning("{RequestType} message is empty", nameof(ISitesRequest));
                return;
            }
            
            // Not wrapped in try/catch: a DomainException from the query is not turned into an
            // ErrorResponse and leaves the consumer like any other exception.
            var sites = await _sitesService.QueryAsync(request.Id, context.CancellationToken);
            var sitesPayload = _mapper.Map<IEnumerable<Site>>(sites);
            var response = new SitesResponse(sitesPayload);

            await context.RespondAsync(response);
        }

        public async Task Consume(ConsumeContext<IAddSiteRequest> context)
        {
            var request = context?.Message;
            if (request == null)
            {
                _logger.LogWarning("{RequestType} message is empty", nameof(IAddSiteRequest));
                return;
            }

            try
            {
                // The contract Site is mapped to the domain aggregate before the service sees it,
                // and the service result is mapped back, so both directions need AutoMapper
                // mappings.
                var site = _mapper.Map<Ixdalin.OSSSO.Domain.AggregatesModel.Site>(request.Site);
                var addedSite = await _sitesService.AddAsync(site, context.CancellationToken);
                var siteResponse = _mapper.Map<Site>(addedSite);
                var response = new SiteModifiedResponse(siteResponse);

                await context.RespondAsync(response);
            }
            catch (DomainException e)
            {
                // Domain failures become an ErrorResponse carrying the exception's ErrorCode and
                // Message; any other exception type is not caught here.
                await context.RespondAsync(new ErrorResponse(e.ErrorCode, e.Message));
            }
        }

        public async Task Consume(ConsumeContext<IUpdateSiteRequest> context)
        {
            var request = context?.Message;
            if (request == null)
            {
                _logger.LogWarning("{RequestType} message is empty", nameof(IUpdateSiteRequest));
                return;
            }

            try
            {
                var site = _mapper.Map<Ixdalin.OSSSO.Domain.AggregatesModel.Site>(request.Site);
                var updatedSite = await _sitesService.UpdateAsync(site, context.CancellationToken);
                var siteResponse = _mapper.Map<Site>(updatedSite);
                var response = new SiteModifiedResponse(siteResponse);

                await context.RespondAsync(response);
            }
            catch (DomainException e)
            {
                await context.RespondAsync(new ErrorResponse(e.ErrorCode, e.Message));
            }
        }

        public async Task Consume(ConsumeContext<IDeleteSiteRequest> context)
        {
            var request = context?.Message;
            if (request == null)
            {
                _logger.LogWarning("{RequestType} message is empty", nameof(IDeleteSiteRequest));
                return;
            }

            try
            {
                // Deletion is by Id only, and the response carries the site the service returns;
                // if that maps to null, SiteModifiedResponse throws ArgumentNullException, which
                // the catch below does not handle.
                var deletedSite = await _sitesService.DeleteAsync(request.Id, context.CancellationToken);
                var siteResponse = _mapper.Map<Site>(deletedSite);
                var response = new SiteModifiedResponse(siteResponse);

                await context.RespondAsync(response);
            }
            catch (DomainException e)
            {
                await context.RespondAsync(new ErrorResponse(e.ErrorCode, e.Message));
            }
        }

        public async Task Consume(ConsumeContext<ISitesInfoRequest> context)
        {
            var request = context?.Message;
            if (request == null)
            {
                _logger.LogWarning("{RequestType} message is empty", nameof(ISitesInfoRequest));
                return;
            }

            try
            {
                var site = await _sitesService.FindAsync(request.Id, context.CancellationToken);

                if (site == null)
                {
                    // Thrown inside the try so the catch below can answer it as an ErrorResponse,
                    // provided EntityNotFoundException derives from DomainException.
                    throw new EntityNotFoundException($"There is no site with id {request.Id}");
                }

                // This response is built from the domain site directly rather than through the
                // mapper.
                var response = new SitesInfoResponse(site);

                await context.RespondAsync(response);
            }
            catch (DomainException e)
            {
                await context.RespondAsync(new ErrorResponse(e.ErrorCode, e.Message));
            }
        }

        #region *** Response Model ***

        private class SitesResponse : ISitesResponse
        {
            public SitesResponse(IEnumerable<Site> sites)
            {
                // ToList copies the mapped sequence once, so the response holds a fixed list
                // instead of a lazy enumerable.
                Sites = (sites ?? throw new ArgumentNullException(nameof(sites))).ToList();
            }

            public IReadOnlyList<Site> Sites { get; }
        }

        private class SiteModifiedResponse : ISiteModifiedResponse
        {
            public SiteModifiedResponse(Site site)
            {
                Site = site ?? throw new ArgumentNullException(nameof(site));
            }

            public Site Site { get; }
        }

        private class SitesInfoResponse : ISitesInfoResponse
        {
            public SitesInfoResponse(Ixdalin.OSSSO.Domain.AggregatesModel.Site site)
            {
                if (site == null)
                {
                    throw new ArgumentNullException(nameof(site));
                }

                // IsConfigured is evaluated once here, so the response reports the site's state at
                // the moment it was built.
                SiteInfo = new SiteInfo
                {
                    Id = site.Id,
                    CardValidityHours = site.CardValidityHours,
                    IsConfigured = site.IsConfigured()
                };
            }

            public SiteInfo SiteInfo { get; }
        }

        #endregion
    }
}
