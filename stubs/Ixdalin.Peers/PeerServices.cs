// Stand-ins for two services that answer the service's requests on the bus: the licence service,
// which always refuses (no doors are licensed), and the cards service, which looks cards up in a
// list given at its start.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixdalin.MessageBroker.Contracts.Payloads;
using Ixdalin.MessageBroker.Contracts.RequestResponse.Cards;
using Ixdalin.MessageBroker.Contracts.RequestResponse.Licenses;
using MassTransit;

namespace Ixdalin.Peers
{
    public static class PeerServices
    {
        /// <summary>
        /// A bus on the local RabbitMQ broker whose one endpoint has the given consumer.
        /// </summary>
        public static IBusControl CreateBus(object consumer) => Bus.Factory.CreateUsingRabbitMq(cfg =>
        {
            cfg.Host("localhost", "/", h =>
            {
                h.Username("guest");
                h.Password("guest");
            });
            cfg.ReceiveEndpoint(e => e.Instance(consumer));
        });
    }

    /// <summary>
    /// Answers every licence request with no licensed doors.
    /// </summary>
    public class LicenseServiceStandIn : IConsumer<ILicenseRequest>
    {
        public Task Consume(ConsumeContext<ILicenseRequest> context)
        {
            Console.WriteLine("licence request: no doors licensed");
            return context.RespondAsync<ILicenseResponse>(new { LicensedDoors = 0 });
        }
    }

    /// <summary>
    /// Answers a card request with the card of that code data, or with no card.
    /// </summary>
    public class CardsServiceStandIn : IConsumer<IOssSoCardsRequest>
    {
        private readonly IReadOnlyList<OssSoCard> _cards;

        public CardsServiceStandIn(IEnumerable<OssSoCard> cards)
        {
            _cards = cards.ToList();
        }

        public Task Consume(ConsumeContext<IOssSoCardsRequest> context)
        {
            var card = _cards.FirstOrDefault(c => string.Equals(c.CodeData, context.Message.CodeData, StringComparison.OrdinalIgnoreCase));
            Console.WriteLine($"card request {context.Message.CodeData}: {(card is null ? "no card" : $"holder {card.CredentialHolderId}, {card.CardState}")}");
            return context.RespondAsync<IOssSoCardsResponse>(new { Card = card });
        }
    }
}
