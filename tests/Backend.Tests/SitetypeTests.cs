/*
 * Checks that the site type services, resolved from the container, read and update site types
 * stored through the business unit of work. AddSiteType writes a type with its instance and two
 * metadata definitions and returns the id the database gave it. The read test and the put test
 * each add their own row and remove nothing.
 */
using System.Linq;
using Briretro.BLL.IoC;
using BusinessApp.AppService.V2.Features.Sitetypes;
using BusinessApp.DAL.UnitOfWork;
using BusinessApp.Model;
using Xunit;

namespace Backend.Tests
{
    [Collection("Site")]
    public class SitetypeTests
    {
        /// <summary>
        /// The fixture is taken only so that the shared site setup (container and data directory)
        /// exists before these tests run.
        /// </summary>
        public SitetypeTests(SiteFixture site)
        {
        }

        private static int AddSiteType()
        {
            using (var unitOfWork = Ioc.Resolve<IBusinessAppUnitOfWork>())
            {
                var siteType = new BA_SiteType { Name = "Project", Image = "project.png", Description = "Projects", Instance = new BA_Instance { Name = "Workspaces" } };
                siteType.MetadataDefinitionAssociations.Add(new BA_SiteTypeMetadataDefinition { BA_MetadataDefinition = new BA_MetadataDefinition { Name = "Owner", Definition = "{\"type\":\"user\"}", HideOnNewForm = true } });
                siteType.MetadataDefinitionAssociations.Add(new BA_SiteTypeMetadataDefinition { BA_MetadataDefinition = new BA_MetadataDefinition { Name = "Deadline", Definition = "{\"type\":\"date\"}" } });
                unitOfWork.GetRepository<BA_SiteType>().Add(siteType);
                unitOfWork.SaveChanges();
                // The id is available only after SaveChanges has stored the row.
                return siteType.Id;
            }
        }

        [Fact]
        public void Site_type_is_read_with_its_metadata_definitions_and_instance()
        {
            var id = AddSiteType();

            var result = Ioc.Resolve<SitetypeGet>().GetAsync(id).Result;
            // An unknown id gives an empty result rather than null: Id stays 0 and Name stays
            // null.
            var unknown = Ioc.Resolve<SitetypeGet>().GetAsync(-1).Result;

            Assert.Equal("Project", result.Name);
            Assert.Equal("Workspaces", result.Instance.Name);
            // The definitions come back in the order they were added, and each one's Definition
            // string is parsed into JSON, so ["type"] reads "user".
            Assert.Equal(new[] { "Owner", "Deadline" }, result.MetadataDefinitions.Select(x => x.Name));
            Assert.Equal("user", (string)result.MetadataDefinitions.First().Definition["type"]);
            Assert.True(result.MetadataDefinitions.First().HideOnNewForm);
            Assert.Equal(0, unknown.Id);
            Assert.Null(unknown.Name);
        }

        [Fact]
        public void Site_type_put_changes_the_given_fields_only()
        {
            var id = AddSiteType();

            // The command sets only Name and Description. Image, left null, keeps its stored value
            // "project.png", so null fields mean "unchanged".
            var result = Ioc.Resolve<SitetypePut>().PutAsync(id, new SitetypePut.Command { Name = "Team", Description = "Teams" }).Result;

            var stored = Ioc.Resolve<SitetypeGet>().GetAsync(id).Result;
            Assert.Equal(id, result.Id);
            Assert.Equal("Team", stored.Name);
            Assert.Equal("Teams", stored.Description);
            Assert.Equal("project.png", stored.Image);
        }
    }
}
