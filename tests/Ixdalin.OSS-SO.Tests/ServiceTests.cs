/*
 * Checks a running service against the shared fixture. The test first requires a site with OssSoId
 * 1 in the database, then publishes an empty version command through the fixture's client, waits
 * for the fixture to collect a version fact and asserts that fact's fields.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Ixdalin.MessageBroker.Contracts.Commands.Versions;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Ixdalin.OSSSO.Tests
{
    [Collection("service")]
    public class ServiceTests
    {
        private readonly ServiceFixture _service;

        public ServiceTests(ServiceFixture service)
        {
            _service = service;
        }

        [Fact]
        public async Task StartedServiceHoldsTheDefaultSiteAndAnswersTheVersionCommand()
        {
            await _service.WithDatabaseAsync(async db => Assert.True(await db.Sites.AnyAsync(s => s.OssSoId == 1)));

            await _service.Client.Publish<ISendVersionCommand>(new { });

            // This loops at most 100 times with 100 ms between checks, so it waits about ten
            // seconds before Assert.Single fails on an empty collection.
            for (var i = 0; i < 100 && _service.VersionFacts.IsEmpty; i++)
            {
                await Task.Delay(100);
            }

            var fact = Assert.Single(_service.VersionFacts);
            Assert.Equal("AccessManagementSystemOssSo", fact.Id);
            Assert.Equal("4.0.71.52331", fact.Version);
            Assert.Equal("4.0.71+6bcc1e8442", fact.ProductVersion);
        }
    }
}
