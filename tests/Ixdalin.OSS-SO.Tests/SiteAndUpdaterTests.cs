/*
 * Drives the service's site, updater and licence request handlers through the fixture's
 * RequestAsync, which returns a pair: the normal response first and the error response second.
 * Sites and updaters are added, read, changed and deleted. The tests then check the error codes
 * the service returns for duplicate, unknown or invalid input. One test starts a local
 * UpdaterDevice and checks that updater requests open, replace and close entries in the service's
 * IUpdaterConnectionRepository. It also checks that a site update reaches that device's output.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Ixdalin.MessageBroker.Contracts.Payloads;
using Ixdalin.MessageBroker.Contracts.RequestResponse.OssSo.Licenses;
using Ixdalin.MessageBroker.Contracts.RequestResponse.OssSo.Sites;
using Ixdalin.MessageBroker.Contracts.RequestResponse.OssSo.Updaters;
using Ixdalin.MessageBroker.Contracts.RequestResponse.Sites;
using Ixdalin.OSSSO.Application.Services.UpdaterConnections;
using Ixdalin.Peers;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Ixdalin.OSSSO.Tests
{
    /// <summary>
    /// Every test class in the "service" collection uses the same fixture, so rows written here
    /// stay in the database. This is why each test adds its own SiteId (20, 21, 22).
    /// </summary>
    [Collection("service")]
    public class SiteAndUpdaterTests
    {
        private readonly ServiceFixture _service;

        public SiteAndUpdaterTests(ServiceFixture service)
        {
            _service = service;
        }

        /// <summary>
        /// The defaults pass the add-site rules. Each Theory row below changes one argument to
        /// break exactly one rule.
        /// </summary>
        private static Site NewSite(int siteId, int hours = 12, CardTechnologyType type = CardTechnologyType.Mifare) => new Site
        {
            SiteId = siteId, CardValidityHours = hours, CardTechnologyType = type, DataFileSize = 288,
            ApplicationId = "F51230", Key = "00112233445566778899AABBCCDDEEFF",
        };

        [Fact]
        public async Task SitesAreAddedListedAndDeleted()
        {
            var (added, _) = await _service.RequestAsync<IAddSiteRequest, ISiteModifiedResponse>(new { Site = NewSite(20) });
            Assert.NotEqual(Guid.Empty, added.Site.Id);
            var again = NewSite(20);
            again.Id = added.Site.Id;
            // The second add reuses the saved Id and SiteId 20, and the service rejects it with
            // 1002.
            var (_, duplicate) = await _service.RequestAsync<IAddSiteRequest, ISiteModifiedResponse>(new { Site = again });
            Assert.Equal(1002, duplicate.ErrorCode);

            // A null Id lists every site, including the preexisting site with SiteId 1.
            var (all, _) = await _service.RequestAsync<ISitesRequest, ISitesResponse>(new { Id = (Guid?)null });
            Assert.Contains(all.Sites, s => s.SiteId == 1);
            var (one, _) = await _service.RequestAsync<ISitesRequest, ISitesResponse>(new { Id = added.Site.Id });
            Assert.Equal("F51230", Assert.Single(one.Sites).ApplicationId);

            var (deleted, _) = await _service.RequestAsync<IDeleteSiteRequest, ISiteModifiedResponse>(new { added.Site.Id });
            Assert.Equal(20, deleted.Site.SiteId);
            // The site is already gone, so deleting it again returns 1001.
            var (_, error) = await _service.RequestAsync<IDeleteSiteRequest, ISiteModifiedResponse>(new { added.Site.Id });
            Assert.Equal(1001, error.ErrorCode);
        }

        /// <summary>
        /// Row one reuses SiteId 1, which already exists, and gets 1002. Rows two and three set
        /// zero validity hours or CardTechnologyType.NotSet, and both get 1004.
        /// </summary>
        [Theory]
        [InlineData(1, 12, CardTechnologyType.Mifare, 1002)]
        [InlineData(21, 0, CardTechnologyType.Mifare, 1004)]
        [InlineData(21, 12, CardTechnologyType.NotSet, 1004)]
        public async Task SiteRulesAreEnforced(int siteId, int hours, CardTechnologyType type, int errorCode)
        {
            var (_, error) = await _service.RequestAsync<IAddSiteRequest, ISiteModifiedResponse>(new { Site = NewSite(siteId, hours, type) });
            Assert.Equal(errorCode, error.ErrorCode);
        }

        [Fact]
        public async Task SiteInfoTellsWhetherTheSiteIsConfigured()
        {
            // Site 22 is never deleted, so it stays in the shared database for later tests.
            var (added, _) = await _service.RequestAsync<IAddSiteRequest, ISiteModifiedResponse>(new { Site = NewSite(22) });
            var (info, _) = await _service.RequestAsync<ISitesInfoRequest, ISitesInfoResponse>(new { added.Site.Id });
            Assert.True(info.SiteInfo.IsConfigured);
            Assert.Equal(12, info.SiteInfo.CardValidityHours);

            var (_, error) = await _service.RequestAsync<ISitesInfoRequest, ISitesInfoResponse>(new { Id = Guid.NewGuid() });
            Assert.Equal(1001, error.ErrorCode);
        }

        [Fact]
        public async Task UpdatersAreConnectedUpdatedAndDisconnected()
        {
            var output = new StringWriter();
            // Port 0 lets the operating system pick a free loopback port, which the test then
            // reads from device.Port. The output writer is wrapped in TextWriter.Synchronized, so
            // the device can write to it from other threads while the test reads it.
            var device = new UpdaterDevice(new IPEndPoint(IPAddress.Loopback, 0), TextWriter.Synchronized(output));
            await device.StartAsync();
            var connections = _service.Services.GetRequiredService<IUpdaterConnectionRepository>();

            var (added, _) = await _service.RequestAsync<IAddUpdaterRequest, IUpdaterModifiedResponse>(
                new { Updater = new Updater { IPAddress = "127.0.0.1", Port = device.Port, Name = "Reception" } });
            // Adding an updater opens a connection at once, stored under the updater's Id, and the
            // device then receives exactly one key.
            Assert.True(connections.TryGetConnection(added.Updater.Id, out var connection));
            await ServiceFixture.WaitUntilAsync(() => device.ReceivedKeys.Count == 1);

            // The site update hands the new card settings to the open connection.
            var defaultSite = await GetDefaultSiteAsync();
            defaultSite.CardTechnologyType = CardTechnologyType.Mifare;
            defaultSite.ApplicationId = "A1B2C3";
            defaultSite.Key = "000102030405060708090A0B0C0D0E0F";
            var (site, _) = await _service.RequestAsync<IUpdateSiteRequest, ISiteModifiedResponse>(new { Site = defaultSite });
            Assert.Equal("A1B2C3", site.Site.ApplicationId);
            // The test expects the device to log the new id as C3B2A1, which is A1B2C3 with its
            // three bytes in reverse order.
            await ServiceFixture.WaitUntilAsync(() => output.ToString().Contains("application id C3B2A1"));

            var (updated, _) = await _service.RequestAsync<IUpdateUpdaterRequest, IUpdaterModifiedResponse>(
                new { Updater = new Updater { Id = added.Updater.Id, IPAddress = "127.0.0.1", Port = device.Port + 1, Name = "Moved" } });
            Assert.Equal("Moved", updated.Updater.Name);
            // Changing the port replaces the connection rather than changing it in place: the new
            // entry points at port + 1 and is a different object.
            Assert.True(connections.TryGetConnection(added.Updater.Id, out var moved));
            Assert.Equal(device.Port + 1, moved.EndPoint.Port);
            Assert.NotSame(connection, moved);

            var (got, _) = await _service.RequestAsync<IGetUpdaterRequest, IGetUpdaterResponse>(new { Ids = new[] { added.Updater.Id } });
            Assert.Equal("127.0.0.1", Assert.Single(got.Updaters).IPAddress);

            await _service.RequestAsync<IDeleteUpdaterRequest, IUpdaterModifiedResponse>(new { added.Updater.Id });
            // After the delete the repository no longer holds a connection for that updater, and a
            // second delete returns 1001.
            Assert.False(connections.TryGetConnection(added.Updater.Id, out _));
            var (_, error) = await _service.RequestAsync<IDeleteUpdaterRequest, IUpdaterModifiedResponse>(new { added.Updater.Id });
            Assert.Equal(1001, error.ErrorCode);
            await device.StopAsync();
        }

        [Fact]
        public async Task LicenceValuesComeFromTheLicenceService()
        {
            var (response, _) = await _service.RequestAsync<IOssSoLicenseRequest, IOssSoLicenseResponse>(new { });
            var doors = 0;
            await _service.WithDatabaseAsync(async db => doors = await db.Doors.CountAsync());
            // The test expects zero licensed doors. Doors in use must match the Doors row count
            // read straight from the database.
            Assert.Equal(0, response.LicenseValues.LicensedDoors);
            Assert.Equal(doors, response.LicenseValues.DoorsInUse);
        }

        /// <summary>
        /// Returns the first site in the unfiltered list, which the updater test treats as the
        /// default site and changes.
        /// </summary>
        private async Task<Site> GetDefaultSiteAsync()
        {
            var (all, _) = await _service.RequestAsync<ISitesRequest, ISitesResponse>(new { Id = (Guid?)null });
            return all.Sites.First();
        }
    }
}
