using Ixdalin.OSSSO.Application.Services.Import;
using Ixdalin.OSSSO.Models.Import;
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Ixdalin.OSSSO.Tests
{
    /// <summary>
    /// Checks that ConfigurationResultParser reads a good file and reports each kind of error.
    /// </summary>
    public class ConfigurationResultParserTests
    {
        /// <summary>
        /// These fragments are joined as Open + fields + Close to build a file with a single door.
        /// Each case leaves out or breaks one field.
        /// </summary>
        private const string Open = "<Configuration><Doors><Door>";
        private const string Close = "</Door></Doors></Configuration>";
        private const string Site = "<SiteId>1</SiteId><Name>Entrance</Name>";
        private const string Times = "<DefaultUnlockTime>5</DefaultUnlockTime><ExtendedUnlockTime>15</ExtendedUnlockTime>";

        private readonly ConfigurationResultParser _parser = new ConfigurationResultParser();

        [Fact]
        public async Task ParseAsync_GoodFile_ReadsConfigurationAndDoors()
        {
            // The two doors use different element names (Id/DoorId, SiteId/Site,
            // DoorGroup/DoorGroupId), and both forms must be read. The second door has no
            // Description, so it must come back null. Site 0 is accepted.
            const string xml = @"<?xml version=""1.0"" encoding=""utf-8""?>
<Configuration>
  <Name>Main building</Name>
  <CreationTime>2026-12-14T10:00:00Z</CreationTime>
  <Version>1.0</Version>
  <Doors>
    <Door>
      <Id>1</Id><SiteId>1</SiteId><Name>Entrance</Name><Description>Front door</Description>
      <DefaultUnlockTime>5</DefaultUnlockTime><ExtendedUnlockTime>15</ExtendedUnlockTime>
      <DoorGroups><DoorGroup>10</DoorGroup><DoorGroup>11</DoorGroup></DoorGroups>
    </Door>
    <Door>
      <DoorId>2</DoorId><Site>0</Site><Name>Store</Name>
      <DefaultUnlockTime>0</DefaultUnlockTime><ExtendedUnlockTime>30</ExtendedUnlockTime>
      <DoorGroups><DoorGroupId>12</DoorGroupId></DoorGroups>
    </Door>
  </Doors>
</Configuration>";

            var result = await ParseAsync(xml);

            Assert.True(result.IsSuccess);
            var configuration = result.ImportParsedConfiguration;
            Assert.Equal("Main building", configuration.ConfigName);
            Assert.Equal(new DateTimeOffset(2026, 12, 14, 10, 0, 0, TimeSpan.Zero), configuration.CreationTime);
            Assert.Equal("1.0", configuration.Version);
            Assert.Collection(configuration.Doors,
                door =>
                {
                    Assert.Equal((1, 1, "Entrance", "Front door", 5, 15), (door.Id, door.SiteId, door.Name, door.Description, door.DefaultUnlockTime, door.ExtendedUnlockTime));
                    Assert.Equal(new[] { 10, 11 }, door.DoorGroupIds);
                },
                door =>
                {
                    Assert.Equal((2, 0, "Store", null, 0, 30), (door.Id, door.SiteId, door.Name, door.Description, door.DefaultUnlockTime, door.ExtendedUnlockTime));
                    Assert.Equal(new[] { 12 }, door.DoorGroupIds);
                });
        }

        /// <summary>
        /// A null or empty file is reported as "empty". For the cut-off file the details are "",
        /// which any text contains, so only the error type is checked there.
        /// </summary>
        [Theory]
        [InlineData(null, ImportErrorType.InvalidXml, "empty")]
        [InlineData("", ImportErrorType.InvalidXml, "empty")]
        [InlineData("<Configuration><Doors>", ImportErrorType.InvalidXml, "")]
        [InlineData("<Config />", ImportErrorType.InvalidXml, "root element")]
        [InlineData(Open + "<Id>3</Id>" + Site + "<ExtendedUnlockTime>15</ExtendedUnlockTime>" + Close, ImportErrorType.Missing, "Door 3: DefaultUnlockTime is missing")]
        [InlineData(Open + "<Id>3</Id><SiteId>1</SiteId>" + Times + Close, ImportErrorType.Missing, "Door 3: Name is missing")]
        [InlineData(Open + Site + Times + Close, ImportErrorType.Missing, "Door #1: Id is missing")]
        [InlineData(Open + "<Id>3</Id>" + Site + "<DefaultUnlockTime>abc</DefaultUnlockTime><ExtendedUnlockTime>15</ExtendedUnlockTime>" + Close, ImportErrorType.InvalidValue, "Door 3: DefaultUnlockTime 'abc' is not a number of seconds")]
        [InlineData(Open + "<DoorId>70000</DoorId>" + Site + Times + Close, ImportErrorType.InvalidValue, "Door #1: DoorId '70000'")]
        [InlineData(Open + "<Id>3</Id><Site>-1</Site><Name>A</Name>" + Times + Close, ImportErrorType.InvalidValue, "Door 3: Site '-1'")]
        [InlineData(Open + "<Id>3</Id>" + Site + Times + "<DoorGroups><DoorGroupId>x</DoorGroupId></DoorGroups>" + Close, ImportErrorType.InvalidValue, "Door 3: DoorGroupId 'x'")]
        [InlineData("<Configuration><CreationTime>soon</CreationTime></Configuration>", ImportErrorType.InvalidValue, "CreationTime 'soon'")]
        public async Task ParseAsync_BadFile_ReturnsSingleError(string xml, ImportErrorType errorType, string details)
        {
            var result = await ParseAsync(xml);

            Assert.Null(result.ImportParsedConfiguration);
            var error = Assert.Single(result.Errors);
            Assert.Equal(errorType, error.ErrorType);
            // A case-insensitive substring match, so each case only needs a distinctive fragment
            // of the message.
            Assert.Contains(details, error.Details, StringComparison.OrdinalIgnoreCase);
        }

        [Fact]
        public async Task ParseAsync_SeveralBadDoors_CollectsEveryError()
        {
            // The parser keeps going after the first bad door and reports errors in document
            // order. Within a door, DefaultUnlockTime comes before ExtendedUnlockTime and SiteId
            // before Name.
            const string xml = "<Configuration><Doors><Door><Id>1</Id>" + Site + "</Door><Door><Id>2</Id>" + Times + "</Door></Doors></Configuration>";

            var result = await ParseAsync(xml);

            Assert.Null(result.ImportParsedConfiguration);
            Assert.Equal(
                new[] { "Door 1: DefaultUnlockTime is missing", "Door 1: ExtendedUnlockTime is missing", "Door 2: SiteId is missing", "Door 2: Name is missing" },
                result.Errors.Select(error => error.Details));
        }

        private Task<ParseResult> ParseAsync(string xml)
        {
            // Null is passed through as null rather than encoded, so the null-input case reaches
            // the parser.
            return _parser.ParseAsync(xml == null ? null : Encoding.UTF8.GetBytes(xml), CancellationToken.None);
        }
    }
}
