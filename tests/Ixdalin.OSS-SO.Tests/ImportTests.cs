using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Ixdalin.MessageBroker.Contracts.RequestResponse.OssSo.Import;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Ixdalin.OSSSO.Tests
{
    [Collection("service")]
    public class ImportTests
    {
        private readonly ServiceFixture _service;

        public ImportTests(ServiceFixture service)
        {
            _service = service;
        }

        private static string Door(int id, int siteId, params int[] groups) =>
            $"<Door><Id>{id}</Id><SiteId>{siteId}</SiteId><Name>Door {id}</Name><DefaultUnlockTime>6</DefaultUnlockTime>" +
            $"<ExtendedUnlockTime>30</ExtendedUnlockTime><DoorGroups>{string.Concat(groups.Select(g => $"<DoorGroup>{g}</DoorGroup>"))}</DoorGroups></Door>";

        private Task<(IImportResponse Response, MessageBroker.Contracts.RequestResponse.IErrorResponse Error)> ImportAsync(string doors) =>
            _service.RequestAsync<IImportRequest, IImportResponse>(new { RawXmlContent = Encoding.UTF8.GetBytes($"<Configuration><Doors>{doors}</Doors></Configuration>") });

        [Fact]
        public async Task ImportUpdatesStoredDoorsAndCreatesOrFindsTheirGroups()
        {
            await _service.AddDoorAsync(1, 601);
            await _service.AddDoorAsync(1, 602);

            var (response, _) = await ImportAsync(Door(601, 1, 70) + Door(602, 1, 70, 71));
            Assert.Empty(response.Errors);
            Assert.Equal(new[] { 601, 602 }, response.Doors.Select(d => (int)d.OssSoId).OrderBy(x => x));
            Assert.Equal(30, response.Doors[0].ExtendedUnlockTime.TotalSeconds);
            Assert.Equal(new[] { 70, 71 }, response.DoorGroups.Select(g => (int)g.OssSoId).OrderBy(x => x));
            Assert.Equal(2, response.DoorGroups.Single(g => g.OssSoId == 70).DoorIds.Count);

            (response, _) = await ImportAsync(Door(602, 1, 70));
            Assert.Single(response.DoorGroups);
            await _service.WithDatabaseAsync(async db =>
            {
                Assert.Equal(1, await db.DoorGroups.CountAsync(g => g.OssSoId == 70));
                var door = await db.Doors.Include(d => d.DoorGroupDoors).SingleAsync(d => d.OssSoId == 602);
                Assert.Single(door.DoorGroupDoors);
            });
        }

        [Fact]
        public async Task ImportOfANewDoorEndsInTheLicenceRefusalAndSavesNothing()
        {
            var (_, error) = await ImportAsync(Door(650, 1, 75));
            Assert.Equal(1006, error.ErrorCode);
            await _service.WithDatabaseAsync(async db =>
            {
                Assert.False(await db.Doors.AnyAsync(d => d.OssSoId == 650));
                Assert.False(await db.DoorGroups.AnyAsync(g => g.OssSoId == 75));
            });
        }

        [Theory]
        [InlineData("<Door>", "InvalidXml")]
        [InlineData("<Door><Id>5</Id><SiteId>1</SiteId><Name>A</Name><DefaultUnlockTime>5</DefaultUnlockTime></Door>", "Missing")]
        [InlineData("<Door><Id>1</Id><SiteId>99</SiteId><Name>A</Name><DefaultUnlockTime>5</DefaultUnlockTime><ExtendedUnlockTime>9</ExtendedUnlockTime></Door>", "SiteNotFound")]
        [InlineData("<Door><Id>1</Id><SiteId>1</SiteId><Name>A</Name><DefaultUnlockTime>5</DefaultUnlockTime><ExtendedUnlockTime>9</ExtendedUnlockTime></Door>" +
                    "<Door><Id>1</Id><SiteId>1</SiteId><Name>B</Name><DefaultUnlockTime>5</DefaultUnlockTime><ExtendedUnlockTime>9</ExtendedUnlockTime></Door>", "DoorIdDuplicates")]
        public async Task ParseAndSiteErrorsComeBackAsImportErrors(string doors, string errorType)
        {
            var (response, _) = await ImportAsync(doors);
            Assert.Equal(errorType, Assert.Single(response.Errors).ErrorType);
            Assert.Empty(response.Doors);
        }
    }
}
