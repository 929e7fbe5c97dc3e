/*
 * Looks up a card by its code data over the message bus. It sends an IOssSoCardsRequest through
 * the MassTransit request client and awaits an IOssSoCardsResponse. The response's card, if any,
 * is mapped to the domain Card with AutoMapper.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Ixdalin.MessageBroker.Contracts.RequestResponse.Cards;
using Ixdalin.OSSSO.Domain.Services.Cards;
using MassTransit;

namespace Ixdalin.OSSSO.Infrastructure.Services
{
    /// <summary>
    /// Asks the cards service on the bus.
    /// </summary>
    public class CardsProvider : ICardsProvider
    {
        private readonly IRequestClient<IOssSoCardsRequest> _client;
        private readonly IMapper _mapper;

        public CardsProvider(IRequestClient<IOssSoCardsRequest> client, IMapper mapper)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
            _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
        }

        public async Task<Card> GetCardByCodeDataAsync(string codeData, CancellationToken cancellationToken)
        {
            // The anonymous object initializes the request message with only CodeData; a timeout
            // or fault surfaces as an exception from GetResponse.
            var response = await _client.GetResponse<IOssSoCardsResponse>(new { CodeData = codeData }, cancellationToken).ConfigureAwait(false);
            // A response without a card gives null instead of mapping.
            return response.Message.Card is null ? null : _mapper.Map<Card>(response.Message.Card);
        }
    }
}
