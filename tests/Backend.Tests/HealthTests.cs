/*
 * Tests the health endpoint. An anonymous GET returns OK with four named checks, in a fixed order,
 * all passing. The blob storage provider is also built directly with a connection string the test
 * expects to be unreachable, and must report failure.
 */
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Briretro.BLL.Health.Checks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    [Collection("Site")]
    public class HealthTests
    {
        private readonly SiteFixture _site;

        public HealthTests(SiteFixture site)
        {
            _site = site;
        }

        [Fact]
        public async Task Health_route_answers_without_licence_or_token_with_four_passing_checks()
        {
            // Uses the fixture's client directly, so no token is sent.
            var response = await _site.Client.GetAsync("api/meldevia/365/health");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var checks = JObject.Parse(await response.Content.ReadAsStringAsync())["HealthChecks"];
            // Assert.Equal on sequences also fixes the order of the checks.
            Assert.Equal(new[] { "Database", "Blob storage", "Disk space", "App_Data write" }, checks.Select(x => (string)x["Name"]));
            // Each check's message becomes the assertion text when that check fails.
            Assert.All(checks, x => Assert.True((bool)x["Success"], (string)x["Message"]));
        }

        [Fact]
        public async Task Blob_check_fails_when_storage_is_unreachable()
        {
            // Only StorageConnectionString is overridden. Its blob endpoint points to a host the
            // test treats as unreachable.
            var settings = new TestSettings().With("StorageConnectionString", "DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;AccountKey=Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==;BlobEndpoint=http://127.0.0.1:9/devstoreaccount1");

            var result = await new BlobStorageHealthCheckProvider(settings).GetHealthCheckAsync();

            Assert.False(result.Success);
        }
    }
}
