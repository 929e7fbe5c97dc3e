using System;
using System.Linq;
using System.Threading.Tasks;
using Ixdalin.MessageBroker.Contracts.Payloads;
using Ixdalin.MessageBroker.Contracts.RequestResponse.OssSo.DoorGroups;
using Ixdalin.MessageBroker.Contracts.RequestResponse.OssSo.Doors;
using Ixdalin.MessageBroker.Contracts.RequestResponse.OssSo.Schedules;
using Ixdalin.MessageBroker.Contracts.RequestResponse.OssSo.Sites;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Ixdalin.OSSSO.Tests
{
    [Collection("service")]
    public class DoorTests
    {
        private readonly ServiceFixture _service;

        public DoorTests(ServiceFixture service)
        {
            _service = service;
        }

        private static Door NewDoor(Guid id, ushort doorId, int siteId = 1) => new Door
        {
            Id = id, OssSoId = doorId, SiteId = siteId, Name = $"Door {doorId}",
            DefaultUnlockTime = TimeSpan.FromSeconds(4), ExtendedUnlockTime = TimeSpan.FromSeconds(20),
        };

        [Fact]
        public async Task AddingADoorEndsInTheLicenceRefusal()
        {
            var (_, error) = await _service.RequestAsync<IAddDoorRequest, IDoorModifiedResponse>(new { Door = NewDoor(Guid.Empty, 100) });
            Assert.Equal(1006, error.ErrorCode);
            await _service.WithDatabaseAsync(async db => Assert.False(await db.Doors.AnyAsync(d => d.OssSoId == 100)));
        }

        [Fact]
        public async Task DoorsAreListedUpdatedAndDeleted()
        {
            var id = await _service.AddDoorAsync(1, 101);
            await _service.AddDoorAsync(1, 103);

            var (listed, _) = await _service.RequestAsync<IDoorsRequest, IDoorsResponse>(new { Id = id });
            Assert.Equal(1, Assert.Single(listed.Doors).SiteId);
            var (all, _) = await _service.RequestAsync<IDoorsRequest, IDoorsResponse>(new { Id = (Guid?)null });
            Assert.Contains(all.Doors, d => d.OssSoId == 103);

            var (updated, _) = await _service.RequestAsync<IUpdateDoorRequest, IDoorModifiedResponse>(new { Door = NewDoor(id, 102) });
            Assert.Equal(102, updated.Door.OssSoId);
            Assert.Equal(TimeSpan.FromSeconds(20), updated.Door.ExtendedUnlockTime);

            var (deleted, _) = await _service.RequestAsync<IDeleteDoorRequest, IDoorModifiedResponse>(new { Id = id });
            Assert.Equal(102, deleted.Door.OssSoId);
            var (_, error) = await _service.RequestAsync<IDeleteDoorRequest, IDoorModifiedResponse>(new { Id = id });
            Assert.Equal(1001, error.ErrorCode);
        }

        [Fact]
        public async Task DoorUpdatesKeepDoorIdsUniquePerSiteAndNeedAKnownSite()
        {
            var id = await _service.AddDoorAsync(1, 104);
            await _service.AddDoorAsync(1, 105);

            Assert.Equal(1002, (await _service.RequestAsync<IUpdateDoorRequest, IDoorModifiedResponse>(new { Door = NewDoor(id, 105) })).Error.ErrorCode);
            Assert.Equal(1001, (await _service.RequestAsync<IUpdateDoorRequest, IDoorModifiedResponse>(new { Door = NewDoor(id, 104, 99) })).Error.ErrorCode);
            Assert.Equal(1001, (await _service.RequestAsync<IUpdateDoorRequest, IDoorModifiedResponse>(new { Door = NewDoor(Guid.NewGuid(), 106) })).Error.ErrorCode);
        }

        [Fact]
        public async Task DoorGroupsAreAddedUpdatedAndDeleted()
        {
            var first = await _service.AddDoorAsync(1, 111);
            var second = await _service.AddDoorAsync(1, 112);
            var group = new DoorGroup { OssSoId = 50, SiteId = 1, Name = "Offices", DoorIds = { first, second } };

            var (added, _) = await _service.RequestAsync<IAddDoorGroupRequest, IDoorGroupModifiedResponse>(new { DoorGroup = group });
            Assert.Equal(new[] { first, second }.OrderBy(x => x), added.DoorGroup.DoorIds.OrderBy(x => x));

            group.Id = added.DoorGroup.Id;
            group.Name = "Offices east";
            group.DoorIds = new() { second };
            var (updated, _) = await _service.RequestAsync<IUpdateDoorGroupRequest, IDoorGroupModifiedResponse>(new { DoorGroup = group });
            Assert.Equal(second, Assert.Single(updated.DoorGroup.DoorIds));

            var (listed, _) = await _service.RequestAsync<IDoorGroupsRequest, IDoorGroupsResponse>(new { Id = group.Id });
            Assert.Equal("Offices east", Assert.Single(listed.DoorGroups).Name);
            Assert.Equal(second, Assert.Single(listed.DoorGroups[0].DoorIds));

            await _service.RequestAsync<IDeleteDoorGroupRequest, IDoorGroupModifiedResponse>(new { group.Id });
            var (_, error) = await _service.RequestAsync<IDeleteDoorGroupRequest, IDoorGroupModifiedResponse>(new { group.Id });
            Assert.Equal(1001, error.ErrorCode);
            await _service.WithDatabaseAsync(async db => Assert.Equal(2, await db.Doors.CountAsync(d => d.Id == first || d.Id == second)));
        }

        [Fact]
        public async Task DoorGroupRulesAreEnforced()
        {
            await _service.RequestAsync<IAddSiteRequest, ISiteModifiedResponse>(new
            {
                Site = new Site { SiteId = 30, CardValidityHours = 1, CardTechnologyType = CardTechnologyType.Mifare }
            });
            var door = await _service.AddDoorAsync(1, 121);
            var otherSiteDoor = await _service.AddDoorAsync(30, 121);
            await _service.RequestAsync<IAddDoorGroupRequest, IDoorGroupModifiedResponse>(new { DoorGroup = new DoorGroup { OssSoId = 60, SiteId = 1, DoorIds = { door } } });

            async Task<int> AddAsync(ushort groupId, int siteId, Guid doorId) => (await _service.RequestAsync<IAddDoorGroupRequest, IDoorGroupModifiedResponse>(
                new { DoorGroup = new DoorGroup { OssSoId = groupId, SiteId = siteId, DoorIds = { doorId } } })).Error.ErrorCode;

            Assert.Equal(1002, await AddAsync(60, 1, door));
            Assert.Equal(1001, await AddAsync(61, 1, Guid.NewGuid()));
            Assert.Equal(1001, await AddAsync(61, 1, otherSiteDoor));
            Assert.Equal(1001, await AddAsync(61, 99, door));
        }

        [Fact]
        public async Task SchedulesAreAddedListedUpdatedAndDeleted()
        {
            var schedule = new Schedule
            {
                WeekModels =
                {
                    new ScheduleWeekModel { DaysOfWeek = 0b0011111, TimePeriods = { new ScheduleTimePeriod { From = TimeSpan.FromHours(8), To = TimeSpan.FromHours(17) } } },
                    new ScheduleWeekModel { DaysOfWeek = 0b0100000, TimePeriods = { new ScheduleTimePeriod { From = TimeSpan.FromHours(9), To = TimeSpan.FromHours(12) } } },
                }
            };
            var (added, _) = await _service.RequestAsync<IAddScheduleRequest, IScheduleModifiedResponse>(new { Schedule = schedule });
            var (listed, _) = await _service.RequestAsync<ISchedulesRequest, ISchedulesResponse>(new { added.Schedule.Id });
            Assert.Equal(new[] { 0b0011111, 0b0100000 }, Assert.Single(listed.Schedules).WeekModels.Select(w => w.DaysOfWeek));
            Assert.Equal(TimeSpan.FromHours(17), listed.Schedules[0].WeekModels[0].TimePeriods[0].To);

            schedule.Id = added.Schedule.Id;
            schedule.WeekModels.RemoveAt(0);
            var (updated, _) = await _service.RequestAsync<IUpdateScheduleRequest, IScheduleModifiedResponse>(new { Schedule = schedule });
            Assert.Equal(0b0100000, Assert.Single(updated.Schedule.WeekModels).DaysOfWeek);

            await _service.RequestAsync<IDeleteScheduleRequest, IScheduleModifiedResponse>(new { schedule.Id });
            var (_, error) = await _service.RequestAsync<IDeleteScheduleRequest, IScheduleModifiedResponse>(new { schedule.Id });
            Assert.Equal(1001, error.ErrorCode);
            var (all, _) = await _service.RequestAsync<ISchedulesRequest, ISchedulesResponse>(new { Id = (Guid?)null });
            Assert.DoesNotContain(all.Schedules, s => s.Id == schedule.Id);
        }
    }
}
