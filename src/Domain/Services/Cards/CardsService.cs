using System;
using System.Threading;
using System.Threading.Tasks;

namespace Ixdalin.OSSSO.Domain.Services.Cards
{
    public interface ICardsService
    {
        /// <summary>
        /// Null when no card has this code data.
        /// </summary>
        Task<Card> GetCardByCodeDataAsync(string codeData, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Asks the cards service for a card.
    /// </summary>
    public interface ICardsProvider
    {
        Task<Card> GetCardByCodeDataAsync(string codeData, CancellationToken cancellationToken);
    }

    public class CardsService : ICardsService
    {
        private readonly ICardsProvider _cardsProvider;

        public CardsService(ICardsProvider cardsProvider)
        {
            _cardsProvider = cardsProvider ?? throw new ArgumentNullException(nameof(cardsProvider));
        }

        public Task<Card> GetCardByCodeDataAsync(string codeData, CancellationToken cancellationToken)
            => _cardsProvider.GetCardByCodeDataAsync(codeData, cancellationToken);
    }

    public class Card
    {
        /// <summary>
        /// The card's number as read by the reader, hex.
        /// </summary>
        public string CodeData { get; set; }

        public CardState CardState { get; set; }

        public string CredentialHolderId { get; set; }

        public bool HasExtendedUnlockTime { get; set; }
    }

    public enum CardState
    {
        Active = 0,
        Blocked = 1,
        Lost = 2,
        Expired = 3,
    }
}
