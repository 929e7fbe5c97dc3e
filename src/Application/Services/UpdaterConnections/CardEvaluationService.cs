/*
 * Turns the code data read from a card into an OssCardSpecification, or null when no specification
 * can be produced. The card is looked up by its code data and refused if blocked. It is then
 * paired with its credential holder's authorization and the default site from ISitesService. The
 * authorization is converted into door and day-schedule data, and everything is handed to
 * CardSpecificationConverter. Failures in the conversion block are logged and give null, but
 * exceptions from the card, authorization and site lookups before that block reach the caller.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.OSSSO.Application.Converters;
using Ixdalin.OSSSO.Application.Services.Sites;
using Ixdalin.OSSSO.Domain.AggregatesModel;
using Ixdalin.OSSSO.Domain.Services.Cards;
using Ixdalin.OSSSO.OSDPForOSS.Extensions;
using Ixdalin.OSSSO.OSDPForOSS.Infrastructure;
using Ixdalin.OSSSO.OSDPForOSS.OSDP;
using Microsoft.Extensions.Logging;

namespace Ixdalin.OSSSO.Application.Services.UpdaterConnections
{
    public class CardEvaluationService : ICardEvaluationService
    {
        private readonly ICardsService _cardsService;
        private readonly ICredentialHolderAuthorizationsRepository _authorizationsRepository;
        private readonly ISitesService _sitesService;
        private readonly ILogger<CardEvaluationService> _logger;

        public CardEvaluationService(ICardsService cardsService, ICredentialHolderAuthorizationsRepository authorizationsRepository, ISitesService sitesService, ILogger<CardEvaluationService> logger)
        {
            _cardsService = cardsService ?? throw new ArgumentNullException(nameof(cardsService));
            _authorizationsRepository = authorizationsRepository ?? throw new ArgumentNullException(nameof(authorizationsRepository));
            _sitesService = sitesService ?? throw new ArgumentNullException(nameof(sitesService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }
        
        public async Task<OssCardSpecification> GetCardSpecificationAsync(string codeData)
        {
            _logger.LogDebug("Getting card data for code data {CodeData}", codeData);
            
            // Null or empty code data means nothing was read from the card, so no lookup is tried.
            if (string.IsNullOrEmpty(codeData))
            {
                _logger.LogInformation("No code data read from card");
                return null;
            }
            
            var card = await _cardsService.GetCardByCodeDataAsync(codeData, CancellationToken.None);
            if (card == null)
            {
                _logger.LogError("Couldn't get card for code data {CodeData}", codeData);
                return null;
            }

            // Only Blocked is refused here; any other state continues and is passed into the
            // specification below.
            if (card.CardState == CardState.Blocked)
            {
                _logger.LogWarning("Card state is {CardState} for code data {CodeData}", card.CardState, card.CodeData);
                return null;
            }

            _logger.LogInformation("Card state is {CardState} for code data {CodeData}", card.CardState, card.CodeData);

            // A holder with no stored authorization gets an empty one, so the card still goes on
            // to conversion instead of stopping here.
            var authorization = await GetCredentialHolderAuthorizationOrDefaultAsync(card.CredentialHolderId);
            
            // Every card is checked against the one default site; if no site exists the card is
            // refused.
            var defaultSite = await _sitesService.GetDefaultSiteAsync(CancellationToken.None);

            if (defaultSite == null)
            {
                _logger.LogCritical("Can't find default site while retrieving card specification.");
                return null;
            }

            // Conversion and specification building share one try block, so an exception from
            // either is logged and becomes a null result instead of reaching the caller.
            try
            {
                // The card's HasExtendedUnlockTime flag is passed in along with the authorization,
                // and both outputs feed PrepareCardSpecification below.
                var (doorsInfos, daySchedules) = 
                    AuthorizationConverter.ConvertAuthorization(authorization, card.HasExtendedUnlockTime);

                // The codeData argument itself, not the CodeData stored on the card, is what gets
                // converted to bytes for the specification.
                var codeDataInByteArray = codeData.HexStringToByteArray();
            
                var cardSpecification = CardSpecificationConverter.PrepareCardSpecification(codeDataInByteArray,
                    defaultSite, card.CardState, authorization.GetRemainingCardValidity(), doorsInfos, daySchedules);
            
                if (cardSpecification == null)
                {
                    _logger.LogWarning("Couldn't create card specification");
                    return null;
                }

                return cardSpecification;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Couldn't convert card with code data {CodeData}", codeData);
                return null;
            }
        }

        /// <summary>
        /// Never returns null: when the repository has nothing for the holder it builds a
        /// CredentialHolderAuthorization with no authorizations, two null arguments and 0.
        /// </summary>
        private async Task<CredentialHolderAuthorization> GetCredentialHolderAuthorizationOrDefaultAsync(string credentialHolderId)
        {
            var authorization = await _authorizationsRepository.FindAsync(credentialHolderId, CancellationToken.None);

            if (authorization == null)
            {
                _logger.LogWarning("There is no credential holder authorization for credential holder {CredentialHolderId} available.", credentialHolderId);
                return new CredentialHolderAuthorization(credentialHolderId, Enumerable.Empty<Authorization>(), null, null, 0);
            }

            return authorization;
        }
    }
}
