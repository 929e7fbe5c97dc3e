using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Ixdalin.MessageBroker.Contracts.Facts.Versions;
using OssSoCard = Ixdalin.MessageBroker.Contracts.Payloads.OssSoCard;
using OssSoCardState = Ixdalin.MessageBroker.Contracts.Payloads.OssSoCardState;
using Ixdalin.MessageBroker.Contracts.RequestResponse;
using Ixdalin.OSSSO.Domain.AggregatesModel;
using Ixdalin.OSSSO.Infrastructure;
using Ixdalin.Peers;
using MassTransit;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace Ixdalin.OSSSO.Tests
{
    /// <summary>
    /// The service as Program builds it (SQLite in a temporary folder, the local RabbitMQ broker),
    /// the licence and cards stand-ins, and a client bus.
    /// </summary>
    public sealed class ServiceFixture : IAsyncLifetime
    {
        public const string HolderCard = "04A1B2C3D4E5F6";
        public const string BlockedCard = "04FFEEDDCCBBAA";

        private readonly string _folder = Path.Combine(Path.GetTempPath(), "oss-so-tests-" + Guid.NewGuid().ToString("N"));
        private readonly List<IBusControl> _buses = new List<IBusControl>();
        private Microsoft.Extensions.Hosting.IHost _host;

        public IBusControl Client { get; private set; }

        public ConcurrentQueue<IVersionFact> VersionFacts { get; } = new ConcurrentQueue<IVersionFact>();

        public IServiceProvider Services => _host.Services;

        public async Task InitializeAsync()
        {
            Directory.CreateDirectory(_folder);
            _host = Program.CreateHostBuilder(new[]
            {
                "--OssSoOptions:UseSqlite=true",
                $"--OssSoOptions:ConnectionString=Data Source={Path.Combine(_folder, "oss-so.db")}",
            }).Build();
            await _host.StartAsync();

            _buses.Add(PeerServices.CreateBus(new LicenseServiceStandIn()));
            _buses.Add(PeerServices.CreateBus(new CardsServiceStandIn(new[]
            {
                new OssSoCard { CodeData = HolderCard, CredentialHolderId = "holder-card", CardState = OssSoCardState.Active },
                new OssSoCard { CodeData = BlockedCard, CredentialHolderId = "holder-card", CardState = OssSoCardState.Blocked },
            })));
            Client = Bus.Factory.CreateUsingRabbitMq(cfg =>
            {
                cfg.Host("localhost", "/", h =>
                {
                    h.Username("guest");
                    h.Password("guest");
                });
                cfg.ReceiveEndpoint(e => e.Handler<IVersionFact>(context =>
                {
                    VersionFacts.Enqueue(context.Message);
                    return Task.CompletedTask;
                }));
            });
            _buses.Add(Client);
            foreach (var bus in _buses)
            {
                await bus.StartAsync();
            }
        }

        /// <summary>
        /// Sends a request and gives back the response, or the error response.
        /// </summary>
        public async Task<(T Response, IErrorResponse Error)> RequestAsync<TRequest, T>(object values)
            where TRequest : class
            where T : class
        {
            var client = Client.CreateRequestClient<TRequest>(RequestTimeout.After(s: 30));
            var response = await client.GetResponse<T, IErrorResponse>(values);
            if (response.Is(out Response<T> result))
            {
                return (result.Message, null);
            }

            response.Is(out Response<IErrorResponse> error);
            return (null, error.Message);
        }

        public static async Task WaitUntilAsync(Func<bool> condition)
        {
            for (var i = 0; i < 150 && !condition(); i++)
            {
                await Task.Delay(100);
            }

            Assert.True(condition());
        }

        /// <summary>
        /// Runs an action on the service's database in a scope of its own.
        /// </summary>
        public async Task WithDatabaseAsync(Func<OssSoContext, Task> action)
        {
            using var scope = Services.CreateScope();
            await action(scope.ServiceProvider.GetRequiredService<OssSoContext>());
        }

        /// <summary>
        /// Puts a door into the database directly, past the licence check of the door requests.
        /// </summary>
        public async Task<Guid> AddDoorAsync(int siteId, ushort doorId)
        {
            var id = Guid.Empty;
            await WithDatabaseAsync(async db =>
            {
                var site = await db.Sites.SingleAsync(s => s.OssSoId == siteId);
                var door = Door.Create(site, doorId, $"Door {doorId}", null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(15), Array.Empty<DoorGroup>());
                db.Doors.Add(door);
                await db.SaveChangesAsync();
                id = door.Id;
            });
            return id;
        }

        public async Task DisposeAsync()
        {
            foreach (var bus in _buses)
            {
                await bus.StopAsync();
            }

            await _host.StopAsync();
            _host.Dispose();
            Directory.Delete(_folder, true);
        }
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
