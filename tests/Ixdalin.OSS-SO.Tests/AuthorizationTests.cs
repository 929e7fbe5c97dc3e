/*
 * Tests the service's authorization and credential-holder-authorization requests through the
 * shared ServiceFixture. Each test adds doors with AddDoorsAsync and wraps them in authorizations
 * with AddAuthorizationAsync. It then sends add, list, update and delete requests and checks the
 * replies and the error codes returned. The xUnit collection "service" gives this class one
 * fixture instance, shared with the other classes of that collection, which run one after another.
 * Each test therefore uses its own door numbers (201, 301, 401, 501) and holder ids, so its
 * records don't clash with those left by other tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixdalin.MessageBroker.Contracts.Payloads;
using Ixdalin.MessageBroker.Contracts.RequestResponse.CredentialHolders;
using Ixdalin.MessageBroker.Contracts.RequestResponse.OssSo.Authorizations;
using Ixdalin.MessageBroker.Contracts.RequestResponse.OssSo.Schedules;
using Xunit;

namespace Ixdalin.OSSSO.Tests
{
    [Collection("service")]
    public class AuthorizationTests
    {
        private readonly ServiceFixture _service;

        public AuthorizationTests(ServiceFixture service)
        {
            _service = service;
        }

        /// <summary>
        /// Builds an authorization whose doors all carry the same optional schedule, sends an add
        /// request and fails the test at once if the reply holds an error. The authorization
        /// returned is the one the service stored, so its Id is the one later requests must use.
        /// </summary>
        private async Task<OssSoAuthorization> AddAuthorizationAsync(string name, IEnumerable<Guid> doorIds, Guid? scheduleId = null)
        {
            var authorization = new OssSoAuthorization { Name = name, Doors = doorIds.Select(id => new AuthorizedDoor { DoorId = id, ScheduleId = scheduleId }).ToList() };
            var (added, error) = await _service.RequestAsync<IAddAuthorizationRequest, IAuthorizationModifiedResponse>(new { Authorization = authorization });
            Assert.Null(error);
            return added.Authorization;
        }

        /// <summary>
        /// Adds count doors numbered firstDoorId, firstDoorId + 1 and so on, one request at a time,
        /// and returns their ids in that order; for example (201, 2) adds doors 201 and 202.
        /// </summary>
        private async Task<List<Guid>> AddDoorsAsync(ushort firstDoorId, int count)
        {
            var ids = new List<Guid>();
            for (var i = 0; i < count; i++)
            {
                ids.Add(await _service.AddDoorAsync(1, (ushort)(firstDoorId + i)));
            }

            return ids;
        }

        [Fact]
        public async Task AuthorizationsAreAddedListedUpdatedAndDeleted()
        {
            var doors = await AddDoorsAsync(201, 2);
            // An empty schedule is enough here: only its Id is needed, to attach to both doors and
            // to check on the way back.
            var (schedule, _) = await _service.RequestAsync<IAddScheduleRequest, IScheduleModifiedResponse>(new { Schedule = new Schedule() });
            var added = await AddAuthorizationAsync("Staff", doors, schedule.Schedule.Id);

            // Listing by the new Id must give exactly one authorization. The doors are compared
            // after sorting because the order of the reply isn't relied on.
            var (listed, _) = await _service.RequestAsync<IAuthorizationsRequest, IAuthorizationsResponse>(new { added.Id });
            var authorization = Assert.Single(listed.Authorizations);
            Assert.Equal(doors.OrderBy(x => x), authorization.Doors.Select(d => d.DoorId).OrderBy(x => x));
            Assert.All(authorization.Doors, d => Assert.Equal(schedule.Schedule.Id, d.ScheduleId));

            // The update replaces the whole door list. Afterwards only the second door is left,
            // with toggling on and no schedule.
            authorization.Name = "Night staff";
            authorization.Doors = new List<AuthorizedDoor> { new AuthorizedDoor { DoorId = doors[1], IsToggleEnabled = true } };
            await _service.RequestAsync<IUpdateAuthorizationRequest, IAuthorizationModifiedResponse>(new { Authorization = authorization });
            (listed, _) = await _service.RequestAsync<IAuthorizationsRequest, IAuthorizationsResponse>(new { Id = (Guid?)null });
            var updated = Assert.Single(listed.Authorizations, a => a.Id == added.Id);
            Assert.Equal("Night staff", updated.Name);
            Assert.True(Assert.Single(updated.Doors).IsToggleEnabled);

            // The first delete succeeds. Deleting the same Id again must fail with error code
            // 1001, the code this class also expects when updating an Id that was never added.
            await _service.RequestAsync<IDeleteAuthorizationRequest, IAuthorizationModifiedResponse>(new { added.Id });
            var (_, error) = await _service.RequestAsync<IDeleteAuthorizationRequest, IAuthorizationModifiedResponse>(new { added.Id });
            Assert.Equal(1001, error.ErrorCode);
        }

        [Fact]
        public async Task AuthorizationLimitsAreEnforced()
        {
            // Four doors, each with its own schedule, are expected to be refused with error code
            // 1003.
            var tooManySchedules = new OssSoAuthorization
            {
                Name = "Schedules",
                Doors = Enumerable.Range(0, 4).Select(_ => new AuthorizedDoor { DoorId = Guid.NewGuid(), ScheduleId = Guid.NewGuid() }).ToList()
            };
            // 40 doors plus 33 door groups make 73 entries, one more than the 72 per card that a
            // later test reads back from the service; this is also expected to give 1003.
            var tooManyDoors = new OssSoAuthorization
            {
                Name = "Doors",
                Doors = Enumerable.Range(0, 40).Select(_ => new AuthorizedDoor { DoorId = Guid.NewGuid() }).ToList(),
                DoorGroups = Enumerable.Range(0, 33).Select(_ => new AuthorizedDoorGroup { DoorGroupId = Guid.NewGuid() }).ToList(),
            };
            Assert.Equal(1003, (await _service.RequestAsync<IAddAuthorizationRequest, IAuthorizationModifiedResponse>(new { Authorization = tooManySchedules })).Error.ErrorCode);
            Assert.Equal(1003, (await _service.RequestAsync<IAddAuthorizationRequest, IAuthorizationModifiedResponse>(new { Authorization = tooManyDoors })).Error.ErrorCode);
            // Updating an Id that was never added gives 1001.
            Assert.Equal(1001, (await _service.RequestAsync<IUpdateAuthorizationRequest, IAuthorizationModifiedResponse>(
                new { Authorization = new OssSoAuthorization { Id = Guid.NewGuid(), Name = "Unknown" } })).Error.ErrorCode);
        }

        [Fact]
        public async Task AnUpdateMayNotTakeAHolderPastTheDoorsPerCard()
        {
            // Adds 73 doors. The first 40 go to one authorization and the next 30 to another, so
            // the holder starts with 70 doors.
            var doors = await AddDoorsAsync(301, 73);
            var first = await AddAuthorizationAsync("First", doors.Take(40));
            var second = await AddAuthorizationAsync("Second", doors.Skip(40).Take(30));
            await _service.RequestAsync<IAddCredentialHolderAuthorizationsRequest, ICredentialHolderAuthorizationsModifiedResponse>(new
            {
                CredentialHolderAuthorization = new CredentialHolderAuthorization { CredentialHolderId = "holder-limit", AuthorizationIds = { first.Id, second.Id } }
            });

            // Widening the second authorization to all 33 remaining doors would give the holder 40
            // + 33 = 73 doors, past the 72 per card, so the update is expected to fail with 1005.
            second.Doors = doors.Skip(40).Select(id => new AuthorizedDoor { DoorId = id }).ToList();
            var (_, error) = await _service.RequestAsync<IUpdateAuthorizationRequest, IAuthorizationModifiedResponse>(new { Authorization = second });
            Assert.Equal(1005, error.ErrorCode);
        }

        [Fact]
        public async Task CredentialHolderAuthorizationsAreAddedListedUpdatedAndDeleted()
        {
            var doors = await AddDoorsAsync(401, 3);
            var first = await AddAuthorizationAsync("Lobby", doors.Take(1));
            var second = await AddAuthorizationAsync("Floors", doors.Skip(1));
            // The holder starts with only the first authorization; CardValidityHours is sent along
            // but not checked in this test.
            var holder = new CredentialHolderAuthorization { CredentialHolderId = "holder-crud", AuthorizationIds = { first.Id }, CardValidityHours = 8 };

            var (added, _) = await _service.RequestAsync<IAddCredentialHolderAuthorizationsRequest, ICredentialHolderAuthorizationsModifiedResponse>(new { CredentialHolderAuthorization = holder });
            // The stored Id is copied back into the local object, so the later update and the
            // re-add send that Id.
            holder.Id = added.CredentialHolderAuthorization.Id;
            Assert.NotEqual(Guid.Empty, holder.Id);

            var (byHolder, _) = await _service.RequestAsync<ICredentialHolderAuthorizationsRequest, ICredentialHolderAuthorizationsResponse>(new { CredentialHolderId = "holder-crud" });
            Assert.Equal(first.Id, Assert.Single(Assert.Single(byHolder.CredentialHolderAuthorizations).AuthorizationIds));
            // AuthorizationInfos includes "Floors" although the holder doesn't hold it yet, so
            // this list isn't limited to the holder's own authorizations.
            Assert.Contains(byHolder.AuthorizationInfos, a => a.Name == "Floors");

            holder.AuthorizationIds.Add(second.Id);
            await _service.RequestAsync<IUpdateCredentialHolderAuthorizationsRequest, ICredentialHolderAuthorizationsModifiedResponse>(new { CredentialHolderAuthorization = holder });
            // After the update the holder is looked up by record Id rather than by holder id, and
            // both authorizations must be there.
            var (byId, _) = await _service.RequestAsync<ICredentialHolderAuthorizationsRequest, ICredentialHolderAuthorizationsResponse>(new { holder.Id });
            Assert.Equal(2, Assert.Single(byId.CredentialHolderAuthorizations).AuthorizationIds.Count);

            var (info, _) = await _service.RequestAsync<IDoorsAndDoorGroupsForAuthorizationsInfoRequest, IDoorsAndDoorGroupsForAuthorizationsInfoResponse>(
                new { AuthorizationIds = new[] { first.Id, second.Id } });
            // The two authorizations cover 1 + 2 = 3 doors; 72 is the per-card maximum that the
            // service reports.
            Assert.Equal(3, info.DoorsAndDoorGroupsForAuthorizationsInfo.NumberOfDoorsAndDoorGroups);
            Assert.Equal(72, info.DoorsAndDoorGroupsForAuthorizationsInfo.MaxNumberOfDoorsAndDoorGroupsPerCard);

            // Deleting by holder id returns the deleted record, whose Id must match the one
            // stored.
            var (deleted, _) = await _service.RequestAsync<IDeleteCredentialHolderAuthorizationsRequest, ICredentialHolderAuthorizationsModifiedResponse>(new { CredentialHolderId = "holder-crud" });
            Assert.Equal(holder.Id, deleted.CredentialHolderAuthorization.Id);
            (added, _) = await _service.RequestAsync<IAddCredentialHolderAuthorizationsRequest, ICredentialHolderAuthorizationsModifiedResponse>(new { CredentialHolderAuthorization = holder });
            await _service.RequestAsync<IDeleteCredentialHolderAuthorizationsRequest, ICredentialHolderAuthorizationsModifiedResponse>(new { added.CredentialHolderAuthorization.Id });
            var (_, error) = await _service.RequestAsync<IDeleteCredentialHolderAuthorizationsRequest, ICredentialHolderAuthorizationsModifiedResponse>(new { added.CredentialHolderAuthorization.Id });
            Assert.Equal(1001, error.ErrorCode);
        }

        [Fact]
        public async Task CredentialHolderAuthorizationRulesAreEnforced()
        {
            var authorization = await AddAuthorizationAsync("Garage", await AddDoorsAsync(501, 1));
            var holder = new CredentialHolderAuthorization { CredentialHolderId = "holder-rules", AuthorizationIds = { authorization.Id } };
            await _service.RequestAsync<IAddCredentialHolderAuthorizationsRequest, ICredentialHolderAuthorizationsModifiedResponse>(new { CredentialHolderAuthorization = holder });

            async Task<int> AddAsync(CredentialHolderAuthorization value) => (await _service.RequestAsync<IAddCredentialHolderAuthorizationsRequest, ICredentialHolderAuthorizationsModifiedResponse>(
                new { CredentialHolderAuthorization = value })).Error.ErrorCode;

            // The holder was already added above, so adding it again gives 1003. A holder whose
            // only authorization id doesn't exist also gives 1003.
            Assert.Equal(1003, await AddAsync(holder));
            Assert.Equal(1003, await AddAsync(new CredentialHolderAuthorization { CredentialHolderId = "holder-unknown", AuthorizationIds = { Guid.NewGuid() } }));
            // Updating a record Id that was never added gives 1001, even though the authorization
            // it names exists.
            var (_, error) = await _service.RequestAsync<IUpdateCredentialHolderAuthorizationsRequest, ICredentialHolderAuthorizationsModifiedResponse>(
                new { CredentialHolderAuthorization = new CredentialHolderAuthorization { Id = Guid.NewGuid(), CredentialHolderId = "holder-none", AuthorizationIds = { authorization.Id } } });
            Assert.Equal(1001, error.ErrorCode);
        }
    }
}
