/*
 * Tests the FAQ API end to end through the shared site, sending JSON to api/meldevia/faq routes
 * with role-bearing tokens. The first test creates a global set, reads it back, and saves a
 * webpart view with a local set. It then makes that set global, lists and deletes sets, and
 * finally checks table storage queries on typed properties. The second test checks the status
 * codes for the wrong role, a missing role, a missing token, an invalid guid, and a PUT that flips
 * IsGlobal.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using Briretro.DAL.EF.DAL;
using Briretro.DAL.UnitOfWork;
using Microsoft.WindowsAzure.Storage.Table;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    [Collection("Site")]
    public class FaqTests
    {
        private readonly SiteFixture _site;

        public FaqTests(SiteFixture site)
        {
            _site = site;
        }

        /// <summary>
        /// Prefixes the FAQ route and returns the status with the parsed JSON body from the
        /// fixture.
        /// </summary>
        private Task<(HttpStatusCode Status, JToken Body)> Send(HttpMethod method, string route, string token, object body = null)
        {
            return _site.Send(method, "api/meldevia/faq/" + route, token, body);
        }

        /// <summary>
        /// Builds the anonymous object the API binds. Each category gets two questions with icons
        /// Help and Map, whose text embeds the category title.
        /// </summary>
        private static object NewSet(string title, bool isGlobal, params string[] categories)
        {
            return new
            {
                Title = title,
                IsGlobal = isGlobal,
                Categories = categories.Select(c => new
                {
                    Title = c,
                    Questions = new[]
                    {
                        new { Question = "Who helps with " + c + "?", Answer = "The " + c + " desk", ModernIcon = new { Name = "Help" } },
                        new { Question = "Where is " + c + "?", Answer = "Floor 2", ModernIcon = new { Name = "Map" } }
                    }
                })
            };
        }

        [Fact]
        public async Task Sets_and_views_are_created_read_listed_and_deleted_as_json()
        {
            var token = SiteFixture.TokenWithRole("adele@meldevia.onmicrosoft.com", MeldeviaRole.OrganizationOwner);
            // The Guid in the title keeps sets from different runs apart, since the store is
            // shared.
            var global = await Send(HttpMethod.Post, "sets", token, NewSet("Onboarding " + Guid.NewGuid(), true, "IT", "HR"));
            Assert.Equal(HttpStatusCode.OK, global.Status);
            var id = (string)global.Body["Id"];

            var stored = (await Send(HttpMethod.Get, "sets/global", token)).Body.Single(x => (string)x["Id"] == id);
            // The stored set starts with a "root" category ahead of the posted ones, so HR is at
            // index 2.
            Assert.Equal(new[] { "root", "IT", "HR" }, stored["Categories"].Select(x => (string)x["Title"]));
            Assert.Equal(new[] { "Who helps with HR?", "Where is HR?" }, stored["Categories"][2]["Questions"].Select(x => (string)x["Question"]));

            var webpartId = Guid.NewGuid().ToString();
            // The webpart id is also the local set's title suffix and, later, the table row key.
            var view = new { WebpartId = webpartId, PageUrl = "https://meldevia.sharepoint.localhost/faq.aspx", FaqSet = NewSet("Local " + webpartId, false, "Travel") };
            Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Post, "view", token, view)).Status);
            var saved = (await Send(HttpMethod.Get, "view/" + webpartId, token)).Body;
            Assert.Equal("Local " + webpartId, (string)saved["FaqSet"]["Title"]);
            // Index 1 is Travel because root sits at 0. Its second question carries the Map icon.
            Assert.Equal("Map", (string)saved["FaqSet"]["Categories"][1]["Questions"][1]["ModernIcon"]["Name"]);
            Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Put, "sets/" + saved["FaqSet"]["Id"] + "/makeGlobal", token)).Status);
            // The view read back is reused with UseGlobalSet switched on and posted again.
            saved["UseGlobalSet"] = true;
            Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Post, "view", token, saved)).Status);
            Assert.Contains((await Send(HttpMethod.Get, "sets/global", token)).Body, x => (string)x["Id"] == (string)saved["FaqSet"]["Id"]);

            // Listing all sets returns both the global set and the one made global from the view.
            var all = (await Send(HttpMethod.Get, "sets", token)).Body.Select(x => (string)x["Id"]).ToList();
            Assert.Contains(id, all);
            Assert.Contains((string)saved["FaqSet"]["Id"], all);
            Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Delete, "sets/" + id, token)).Status);
            Assert.DoesNotContain((await Send(HttpMethod.Get, "sets", token)).Body, x => (string)x["Id"] == id);

            var storage = Ioc.Resolve<ITableStorageManager>();
            // The date is given with UTC kind so the same value is stored and then queried.
            var day = new DateTime(2024, 3, 1, 0, 0, 0, DateTimeKind.Utc);
            // Stores one entity in partition "typed", with the webpart id as row key, holding an
            // int and a DateTime property in the TypedProperties table.
            var typed = new DynamicTableEntity("typed", webpartId) { Properties = { ["Count"] = new EntityProperty(3), ["Day"] = new EntityProperty(day) } };
            storage.InsertOrUpdate(typed, "TypedProperties");
            // Filters by partition and property value, once with an int and once with a DateTime,
            // so both typed comparisons are exercised.
            Assert.Contains(storage.GetEntitiesByParitionKeyAndProperty<DynamicTableEntity>("typed", "Count", 3, "TypedProperties"), x => x.RowKey == webpartId);
            Assert.Contains(storage.GetEntitiesByParitionKeyAndProperty<DynamicTableEntity>("typed", "Day", day, "TypedProperties"), x => x.RowKey == webpartId);
        }

        [Fact]
        public async Task Mistakes_answer_as_written()
        {
            var token = SiteFixture.TokenWithRole("adele@meldevia.onmicrosoft.com", MeldeviaRole.OrganizationOwner);
            var set = (await Send(HttpMethod.Post, "sets", token, NewSet("Local " + Guid.NewGuid(), false, "IT"))).Body;
            // The body is the created local set with only IsGlobal flipped.
            set["IsGlobal"] = true;

            Assert.Equal(HttpStatusCode.InternalServerError, (await Send(HttpMethod.Put, "sets", token, set)).Status);
            var contributor = SiteFixture.TokenWithRole("megan@meldevia.onmicrosoft.com", MeldeviaRole.OrganizationContributor);
            // A contributor may not make a set global.
            Assert.Equal(HttpStatusCode.Unauthorized, (await Send(HttpMethod.Put, "sets/" + set["Id"] + "/makeGlobal", contributor)).Status);
            // A token without a role is refused when creating a global set.
            Assert.Equal(HttpStatusCode.Unauthorized, (await Send(HttpMethod.Post, "sets", SignedInRequest.Token("megan@meldevia.onmicrosoft.com"), NewSet("Global", true, "IT"))).Status);
            Assert.Equal(HttpStatusCode.BadRequest, (await Send(HttpMethod.Get, "view/not-a-guid", token)).Status);
            // With no token at all, even a read is refused.
            Assert.Equal(HttpStatusCode.Unauthorized, (await Send(HttpMethod.Get, "sets/global", null)).Status);
        }
    }
}
