/*
 * Models a card reader/writer addressed by IP address and port. Create gives it a 16-byte random
 * secure channel key, and MarkAsInitialized sets its IsInitialized flag. Create, Update and Remove
 * queue domain events for the unit of work to publish after saving; MarkAsInitialized queues none.
 * Create and Update both validate the address text through SetValues.
 */
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.OSSSO.Domain.Common;
using Ixdalin.OSSSO.Domain.Events;
using Ixdalin.OSSSO.Domain.Exceptions;

namespace Ixdalin.OSSSO.Domain.AggregatesModel
{
    /// <summary>
    /// A card reader/writer reached over TCP; it gets its secure channel key once, on the first
    /// connection.
    /// </summary>
    public class Updater : Entity
    {
        public int Id { get; set; }

        public IPAddress IPAddress { get; set; }

        public int Port { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public bool IsInitialized { get; set; }

        public byte[] SecureChannelKey { get; set; }

        public static Updater Create(string ipAddress, int port, string name, string description)
        {
            // The key comes from the cryptographic random number generator, once per updater;
            // Update never replaces it.
            var updater = new Updater { SecureChannelKey = RandomNumberGenerator.GetBytes(16) };
            updater.SetValues(ipAddress, port, name, description);
            updater.AddDomainEvent(new UpdaterAddedDomainEvent(updater));
            return updater;
        }

        public void Update(string ipAddress, int port, string name, string description)
        {
            // If the address fails to parse, SetValues throws before any field changes or any
            // event is queued.
            SetValues(ipAddress, port, name, description);
            AddDomainEvent(new UpdaterModifiedDomainEvent(this));
        }

        /// <summary>
        /// Changes no field; it only queues the event.
        /// </summary>
        public void Remove() => AddDomainEvent(new UpdaterRemovedDomainEvent(this));

        public void MarkAsInitialized() => IsInitialized = true;

        private void SetValues(string ipAddress, int port, string name, string description)
        {
            // TryParse accepts both IPv4 and IPv6 text. The port is stored without a range check.
            if (!IPAddress.TryParse(ipAddress, out var address))
            {
                throw new InvalidRequestException($"'{ipAddress}' is not an IP address");
            }

            IPAddress = address;
            Port = port;
            Name = name;
            Description = description;
        }
    }

    public interface IUpdaterRepository : IRepository
    {
        /// <summary>
        /// Null ids: all updaters.
        /// </summary>
        Task<List<Updater>> QueryAsync(IList<int> ids, CancellationToken cancellationToken);

        Task<Updater> FindAsync(int id, CancellationToken cancellationToken);

        /// <summary>
        /// Matches the address and the port together.
        /// </summary>
        Task<Updater> FindByIpEndPointAsync(IPEndPoint ipEndPoint, CancellationToken cancellationToken);

        Updater Add(Updater updater);

        void Update(Updater updater);

        void Delete(Updater updater);
    }
}
