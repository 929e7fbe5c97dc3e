using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.OSSSO.Domain.Common;
using Ixdalin.OSSSO.Domain.Events;

namespace Ixdalin.OSSSO.Domain.AggregatesModel
{
    /// <summary>
    /// A locking system; its site id (OssSoId) is written onto every card.
    /// </summary>
    public class Site : Entity
    {
        public Guid Id { get; set; }

        public int OssSoId { get; set; }

        public int CardValidityHours { get; set; }

        public CardTechnologyDetails CardTechnologyDetails { get; set; }

        /// <summary>
        /// Cards can be written once the card technology, its application id and key are set.
        /// </summary>
        public bool IsConfigured() => CardTechnologyDetails != null
                                      && CardTechnologyDetails.Type != CardTechnologyType.NotSet
                                      && !string.IsNullOrEmpty(CardTechnologyDetails.ApplicationId)
                                      && !string.IsNullOrEmpty(CardTechnologyDetails.Key);

        public void NewSite() => Id = Guid.NewGuid();

        public void Update(Site site)
        {
            OssSoId = site.OssSoId;
            CardValidityHours = site.CardValidityHours;
            CardTechnologyDetails = site.CardTechnologyDetails;
            AddDomainEvent(new SiteModifiedDomainEvent(this));
        }
    }

    public enum CardTechnologyType
    {
        NotSet = 0,
        Mifare = 1,
    }

    public class CardTechnologyDetails
    {
        public CardTechnologyDetails(CardTechnologyType type, int dataFileSize, string applicationId, string key, int stampLength, string stamp)
        {
            Type = type;
            DataFileSize = dataFileSize;
            ApplicationId = applicationId;
            Key = key;
            StampLength = stampLength;
            Stamp = stamp;
        }

        public CardTechnologyType Type { get; set; }

        public int DataFileSize { get; set; }

        /// <summary>
        /// Hex string, most significant byte first.
        /// </summary>
        public string ApplicationId { get; set; }

        /// <summary>
        /// The card read/write key, hex string.
        /// </summary>
        public string Key { get; set; }

        public int StampLength { get; set; }

        public string Stamp { get; set; }

        /// <summary>
        /// The application id bytes, least significant first; empty when none is set.
        /// </summary>
        public byte[] GetReversedApplicationId() => string.IsNullOrEmpty(ApplicationId)
            ? Array.Empty<byte>()
            : Convert.FromHexString(ApplicationId).Reverse().ToArray();
    }

    public interface ISiteRepository : IRepository
    {
        Task<List<Site>> QueryAsync(Guid? id, CancellationToken cancellationToken);

        Task<Site> FindAsync(Guid id, CancellationToken cancellationToken);

        Task<Site> GetBySiteIdAsync(int siteId, CancellationToken cancellationToken);

        Site Add(Site site);

        void Update(Site site);

        void Delete(Site site);
    }
}
