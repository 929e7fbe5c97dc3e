/*
 * Tests card handling end to end and in parts. Two tests start an UpdaterDevice on a free loopback
 * port and register it with the service as an updater. They then check what the service sends the
 * device: the secure channel key and, for a presented card, the data it writes. The other tests
 * resolve ICardEvaluationService from a child Autofac scope of the service's container, or call
 * the converters directly with domain objects built in memory, so they need no device. As in the
 * authorization tests, the "service" collection shares one ServiceFixture, so these tests use
 * their own door numbers and holder id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IPAddress = System.Net.IPAddress;
using IPEndPoint = System.Net.IPEndPoint;
using System.Threading.Tasks;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Ixdalin.MessageBroker.Contracts.RequestResponse.CredentialHolders;
using Ixdalin.MessageBroker.Contracts.RequestResponse.OssSo.Authorizations;
using Ixdalin.MessageBroker.Contracts.RequestResponse.OssSo.Sites;
using Ixdalin.MessageBroker.Contracts.RequestResponse.OssSo.Updaters;
using Ixdalin.OSSSO.Application.Converters;
using Ixdalin.OSSSO.Domain.AggregatesModel;
using Ixdalin.OSSSO.Domain.Services.Cards;
using Ixdalin.OSSSO.Infrastructure;
using Ixdalin.OSSSO.OSDPForOSS.Entities;
using Ixdalin.OSSSO.OSDPForOSS.Infrastructure;
using Ixdalin.Peers;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Xunit;
using Payloads = Ixdalin.MessageBroker.Contracts.Payloads;

namespace Ixdalin.OSSSO.Tests
{
    [Collection("service")]
    public class CardTests
    {
        /// <summary>
        /// A site built in memory, used only by the converter tests; its OssSoId of 9 is what the
        /// last test expects back in bytes 4 and 5 of the card data.
        /// </summary>
        private static readonly Site LockSite = new Site
        {
            OssSoId = 9,
            CardTechnologyDetails = new CardTechnologyDetails(CardTechnologyType.Mifare, 288, "F51230", "00112233445566778899AABBCCDDEEFF", 0, null),
        };

        private readonly ServiceFixture _service;

        public CardTests(ServiceFixture service)
        {
            _service = service;
        }

        /// <summary>
        /// Port 0 lets the operating system pick a free port. That is why the updater is registered
        /// with device.Port, which only StartAsync sets. TextWriter.Null silences the device's log.
        /// </summary>
        private async Task<(UpdaterDevice Device, int UpdaterId)> AddUpdaterWithDeviceAsync()
        {
            var device = new UpdaterDevice(new IPEndPoint(IPAddress.Loopback, 0), TextWriter.Null);
            await device.StartAsync();
            var (added, _) = await _service.RequestAsync<IAddUpdaterRequest, IUpdaterModifiedResponse>(
                new { Updater = new Payloads.Updater { IPAddress = "127.0.0.1", Port = device.Port, Name = "Desk" } });
            return (device, added.Updater.Id);
        }

        [Fact]
        public async Task UninitializedUpdaterGetsItsKeyAndIsMarkedInitialized()
        {
            var (device, updaterId) = await AddUpdaterWithDeviceAsync();

            // First waits until one key reaches the device. Then it polls the database up to 50
            // times, 100 ms apart (about 5 s), until the updater is marked initialized and its
            // stored key equals the key the device received.
            await ServiceFixture.WaitUntilAsync(() => device.ReceivedKeys.Count == 1);
            var initialized = false;
            for (var i = 0; i < 50 && !initialized; i++)
            {
                await Task.Delay(100);
                await _service.WithDatabaseAsync(async db =>
                {
                    var updater = await db.Updaters.SingleAsync(u => u.Id == updaterId);
                    initialized = updater.IsInitialized && updater.SecureChannelKey.SequenceEqual(device.ReceivedKeys.Single());
                });
            }

            Assert.True(initialized);
            await _service.RequestAsync<IDeleteUpdaterRequest, IUpdaterModifiedResponse>(new { Id = updaterId });
            await device.StopAsync();
        }

        [Fact]
        public async Task PresentedCardIsEvaluatedAndWrittenAndABlockedCardIsNot()
        {
            // Site 1 is switched to Mifare with a 64-byte data file; below, the length of the
            // written card's data is checked against that size.
            var (sites, _) = await _service.RequestAsync<ISitesRequest, ISitesResponse>(new { Id = (Guid?)null });
            var site = sites.Sites.Single(s => s.SiteId == 1);
            site.CardTechnologyType = Payloads.CardTechnologyType.Mifare;
            site.DataFileSize = 64;
            site.ApplicationId = "F51230";
            site.Key = "00112233445566778899AABBCCDDEEFF";
            await _service.RequestAsync<IUpdateSiteRequest, ISiteModifiedResponse>(new { Site = site });
            // Doors 701 and 702 on site 1 form the single authorization given to the holder, with
            // 10 hours of card validity.
            var doors = new[] { await _service.AddDoorAsync(1, 701), await _service.AddDoorAsync(1, 702) };
            var (authorization, _) = await _service.RequestAsync<IAddAuthorizationRequest, IAuthorizationModifiedResponse>(new
            {
                Authorization = new Payloads.OssSoAuthorization { Name = "Card", Doors = doors.Select(id => new Payloads.AuthorizedDoor { DoorId = id }).ToList() }
            });
            await _service.RequestAsync<IAddCredentialHolderAuthorizationsRequest, ICredentialHolderAuthorizationsModifiedResponse>(new
            {
                CredentialHolderAuthorization = new Payloads.CredentialHolderAuthorization
                {
                    CredentialHolderId = "holder-card", AuthorizationIds = { authorization.Authorization.Id }, CardValidityHours = 10
                }
            });
            var (device, updaterId) = await AddUpdaterWithDeviceAsync();
            // Cards are presented only after the key has arrived, which shows that the service has
            // connected to the device and is talking to it.
            await ServiceFixture.WaitUntilAsync(() => device.ReceivedKeys.Count == 1);

            // The blocked card is queued ahead of the holder's card, so its poll is answered
            // first. Finding exactly one written card afterwards means only the holder's card was
            // written.
            device.PresentCard(ServiceFixture.BlockedCard);
            device.PresentCard(ServiceFixture.HolderCard);
            await ServiceFixture.WaitUntilAsync(() => device.WrittenCards.Count == 1);

            var card = device.WrittenCards.Single();
            Assert.Equal(1, card.SiteId);
            Assert.Equal(64, card.Data.Length);
            // Only the door numbers are compared, after sorting, because the order of the entries
            // isn't relied on.
            Assert.Equal(new[] { 701, 702 }, card.Doors.Select(d => (int)d.DoorOrGroupId).OrderBy(x => x));
            // The holder was given 10 hours of validity. The upper bound is taken after the write,
            // and the lower bound leaves six minutes for the time the test takes.
            Assert.InRange(card.Validity, DateTime.UtcNow.AddHours(9.9), DateTime.UtcNow.AddHours(10));
            // The first byte of the info block is a length, and the bytes after it must equal
            // these seven.
            Assert.Equal(new byte[] { 0x04, 0xA1, 0xB2, 0xC3, 0xD4, 0xE5, 0xF6 }, card.Info.Skip(1).Take(card.Info[0]));
            await _service.RequestAsync<IDeleteUpdaterRequest, IUpdaterModifiedResponse>(new { Id = updaterId });
            await device.StopAsync();
        }

        [Theory]
        [InlineData("")]
        [InlineData("0102030405")]
        [InlineData(ServiceFixture.BlockedCard)]
        public async Task CardEvaluationWritesNothingWithoutAnActiveKnownCard(string codeData)
        {
            // A child lifetime scope of the service's Autofac container gives the evaluation
            // service the registrations the service itself uses. Each code data here (empty, five
            // unknown bytes, the blocked card) must give no card specification.
            await using var scope = _service.Services.GetAutofacRoot().BeginLifetimeScope();
            Assert.Null(await scope.Resolve<ICardEvaluationService>().GetCardSpecificationAsync(codeData));
        }

        [Fact]
        public async Task CardEvaluationWritesNothingWithoutASite()
        {
            // An in-memory SQLite database lives only while its connection is open, so the
            // connection is opened here and kept for the whole test.
            await using var connection = new SqliteConnection("Data Source=:memory:");
            await connection.OpenAsync();
            var emptyDatabase = new DbContextOptionsBuilder<OssSoContext>().UseSqlite(connection).Options;
            // Registering these options in the child scope makes OssSoContext, and through it the
            // evaluation service, use the empty database. EnsureCreated then gives it the schema
            // but no rows, so even the holder's card finds no site.
            await using var scope = _service.Services.GetAutofacRoot().BeginLifetimeScope(builder => builder.RegisterInstance(emptyDatabase));
            await scope.Resolve<OssSoContext>().Database.EnsureCreatedAsync();

            Assert.Null(await scope.Resolve<ICardEvaluationService>().GetCardSpecificationAsync(ServiceFixture.HolderCard));
        }

        [Fact]
        public void ConverterCondensesDoorsAndIndexesSchedulesByContent()
        {
            // Each call makes a schedule with a new Id and the same Monday-and-Sunday period from
            // fromHour to 18:00, so two schedules with the same hours differ only by Id.
            Schedule NewSchedule(int fromHour) => new Schedule
            {
                Id = Guid.NewGuid(),
                WeekModels = { new ScheduleWeekModel { DaysOfWeek = WeekDays.Monday | WeekDays.Sunday, TimePeriods = { new ScheduleTimePeriod { From = TimeSpan.FromHours(fromHour), To = TimeSpan.FromHours(18) } } } },
            };
            var early = NewSchedule(6);
            var door = Door.Create(LockSite, 5, "A", null, TimeSpan.Zero, TimeSpan.Zero, Array.Empty<DoorGroup>());
            var group = new DoorGroup { OssSoId = 8 };
            // Door 5 appears three times: with a 6:00 schedule in each authorization (different
            // Ids, and toggling on in the second) and with the 9:00 schedule; group 8 has no
            // schedule.
            var first = new Authorization("First", null,
                new[] { new AuthorizedDoor { Door = door, Schedule = early }, new AuthorizedDoor { Door = door, Schedule = NewSchedule(9) } },
                new[] { new AuthorizedDoorGroup { DoorGroup = group } });
            var second = new Authorization("Second", null, new[] { new AuthorizedDoor { Door = door, Schedule = NewSchedule(6), IsToggleEnabled = true } }, Array.Empty<AuthorizedDoorGroup>());

            var (doorInfos, schedules) = AuthorizationConverter.ConvertAuthorization(new CredentialHolderAuthorization("holder", new[] { first, second }, null, null, 1), true);

            // The two 6:00 entries merge into one with schedule index 1 and toggling on, the 9:00
            // entry gets index 2, and the group gets 0. So schedules are indexed by content, not
            // by Id, and index n refers to schedules[n - 1], as the 6:00 start of schedules[0]
            // shows.
            Assert.Equal(new[] { (5, false, 1, true), (5, false, 2, false), (8, true, 0, false) },
                doorInfos.Select(d => ((int)d.DoorOrGroupId, d.IsDoorGroup, (int)d.DayTimeSchedule, d.ToggleDoor)).OrderBy(x => x.Item1).ThenBy(x => x.Item3));
            Assert.Equal(2, schedules.Count);
            Assert.True(schedules[0].DaySchedules[0].Monday && schedules[0].DaySchedules[0].Sunday && !schedules[0].DaySchedules[0].Tuesday);
            Assert.Equal(TimeSpan.FromHours(6), schedules[0].DaySchedules[0].TimePeriods[0].ValidFrom);
        }

        [Theory]
        [InlineData(1, 10, CardState.Active, false)]
        [InlineData(0, 10, CardState.Active, true)]
        [InlineData(1, 0, CardState.Active, true)]
        [InlineData(1, 10, CardState.Lost, true)]
        public void CardIsWrittenExpiredWithoutDoorsValidityOrAnActiveState(int doors, int validityHours, CardState state, bool expired)
        {
            // Builds doors numbered 1 to doors; when doors is 0 the list is empty.
            var doorInfos = Enumerable.Range(1, doors).Select(i => new DoorInfo { DoorOrGroupId = (ushort)i }).ToList();
            var specification = CardSpecificationConverter.PrepareCardSpecification(new byte[] { 1, 2 }, LockSite, state,
                TimeSpan.FromHours(validityHours), doorInfos, new List<DayTimeSchedule>());

            // The first four bytes of OssData are read as Unix seconds, and the card counts as
            // expired when that time has passed. No doors, zero hours or a Lost state must each
            // give a past time, while one door, 10 hours and Active must not.
            var validity = DateTimeOffset.FromUnixTimeSeconds(BitConverter.ToUInt32(specification.OssData, 0));
            Assert.Equal(expired, validity < DateTimeOffset.UtcNow);
            // Bytes 4 and 5 hold the site's OssSoId, 9 for LockSite.
            Assert.Equal(9, BitConverter.ToUInt16(specification.OssData, 4));
        }
    }
}
