/*
 * Tests the on-premises directory manager, resolved from the container, against a seeded
 * directory: the connection check, listing, lookup by login name with caching, nested group
 * members, prefix search and roles. The constructor gives each test a new tenant id claim, so the
 * tenant-keyed cache starts empty. Tests that need other app settings go through InOtherSite. It
 * writes a changed copy of the config file, builds a new application domain with its own
 * container, and runs the job there. The job must leave its answer as a string array under
 * "result" with SetData, and InOtherSite returns it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Xml.Linq;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;
using GUI.Web;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// The on-premises AD manager against the directory stubs/services.sh seeds (stubs/ActiveDirectory/directory.ldif).
    /// </summary>
    [Collection("Site")]
    public class ActiveDirectoryTests
    {
        /// <summary>
        /// Object ids the seeded directory is expected to give. Editors and Employees are group ids
        /// passed to GetGroupUsers, UserRoles and UserIsInRole.
        /// </summary>
        private static readonly Guid Adele = new Guid("4146356c-0c4c-4c7a-aa4d-acd4af5507c5");
        private static readonly Guid Alex = new Guid("1071945b-3dd4-4582-acda-ae419a350002");
        private static readonly Guid Editors = new Guid("c2045997-7357-465a-b6ad-e80c2012e54a");
        private static readonly Guid Employees = new Guid("f4c61259-b8ed-4585-ad2b-f8e080dc612d");

        /// <summary>
        /// The fixture is unused here. Tests sharing the "Site" collection run one at a time, which
        /// matters because they set Thread.CurrentPrincipal and a static container.
        /// </summary>
        public ActiveDirectoryTests(SiteFixture site)
        {
            // Cached lookups are kept per tenant: each test starts with an empty cache.
            Thread.CurrentPrincipal = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("http://schemas.microsoft.com/identity/claims/tenantid", Guid.NewGuid().ToString()) }, "test"));
        }

        [Fact]
        public void Connection_is_verified_and_all_users_are_listed()
        {
            var manager = Ioc.Resolve<IADManager>();

            // VerifyConnection reports through its out parameter; the message becomes the assert's
            // failure text.
            Assert.True(manager.VerifyConnection(out var message), message);
            // Sorting by display name makes index 0 the user whose id is Adele, whatever order the
            // directory returns.
            var users = manager.GetAllUsers().OrderBy(x => x.displayName).ToList();

            Assert.Equal(new[] { "Adele Vance", "Alex Wilber" }, users.Select(x => x.displayName));
            // This account name carries the configured host and port as its prefix, unlike
            // PrincipalName, which gives the MELDEVIA\ form in the other tests.
            Assert.Equal(@"localhost:3389\adele", users[0].domainAndSamAccount);
            Assert.Equal("adele@meldevia.local", users[0].mail);
            Assert.Equal(Adele, users[0].objectId);
            Assert.True(users[0].accountEnabled);
        }

        [Fact]
        public void Users_are_found_by_login_name_and_a_user_is_cached()
        {
            var manager = Ioc.Resolve<IADManager>();

            // A mail address, a domain\account name and an unknown login. The unknown one is
            // dropped rather than returned as null, and the found users keep the order of the
            // input.
            var users = manager.GetUsers(new[] { "alex@meldevia.local", @"MELDEVIA\adele", "nobody@meldevia.local" }).ToList();
            var user = manager.GetUser("adele@meldevia.local");

            Assert.Equal(new[] { Alex, Adele }, users.Select(x => x.objectId));
            Assert.Equal(new object[] { Adele, "Adele Vance", "adele@meldevia.local", @"MELDEVIA\adele", true }, new object[] { user.Id, user.DisplayName, user.Email, user.PrincipalName, user.Enabled });
            // After GetUser, the cache holds the serialized user under "GetUser:" plus the login
            // name, within this test's tenant.
            Assert.Equal(Adele, Ioc.Resolve<ICacheManager>().Get("GetUser:adele@meldevia.local").DeserializeValue<Briretro.BLL.Objects.AzureUser>().Id);
            // An unknown login gives null rather than an exception.
            Assert.Null(manager.GetUser("nobody@meldevia.local"));
        }

        [Fact]
        public void Group_users_include_the_members_of_nested_groups()
        {
            // Results follow the order of the ids passed in. Employees yields both users, Editors
            // only one.
            var groups = Ioc.Resolve<IADManager>().GetGroupUsers(new[] { Employees, Editors }).ToList();

            Assert.Equal(new[] { "Employees", "Intranet Editors" }, groups.Select(x => x.DisplayName));
            Assert.Equal(new[] { Adele, Alex }, groups[0].Users.Select(x => x.Id));
            Assert.Equal(new[] { @"MELDEVIA\adele" }, groups[1].Users.Select(x => x.PrincipalName));
        }

        [Fact]
        public void Users_and_groups_are_searched_by_prefix()
        {
            var manager = Ioc.Resolve<IADManager>();

            Assert.Equal(new[] { "Adele Vance" }, manager.SearchUsers("Ade").Select(x => x.DisplayName));
            Assert.Equal(new[] { "Alex Wilber" }, manager.SearchUsers("Wil").Select(x => x.DisplayName));
            // Both users match "a". OrderBy(x => x != Adele) sorts false before true, so Adele
            // comes first however the directory orders them.
            Assert.Equal(new[] { Adele, Alex }, manager.SearchUsers("a").Select(x => x.Id).OrderBy(x => x != Adele));
            Assert.Equal(new[] { Editors }, manager.SearchGroups("Intra").Select(x => x.Id));
            Assert.Equal(new[] { "Employees" }, manager.SearchGroups("Emp").Select(x => x.DisplayName));
            // A group search returns only groups, so a user's name prefix finds nothing.
            Assert.Empty(manager.SearchGroups("Ade"));
        }

        [Fact]
        public void Roles_are_the_groups_of_the_user_nested_ones_included()
        {
            var manager = Ioc.Resolve<IADManager>();

            // Same ordering trick as in the search test, putting Editors first.
            Assert.Equal(new[] { Editors, Employees }, manager.UserRoles("adele@meldevia.local").OrderBy(x => x != Editors));
            Assert.True(manager.UserIsInRole("adele@meldevia.local", Employees));
            // With several ids, the answer is false when no group matches; a user's own id does
            // not count as a role.
            Assert.False(manager.UserIsInRole("alex@meldevia.local", new[] { Editors, Alex }));
            Assert.Equal(new[] { "Intranet Editors" }, manager.GetUsersGroupDisplayName("adele@meldevia.local"));
            // Alex's group comes back in host\name form rather than as its display name. Adele
            // gets only one name although UserRoles gave her two groups.
            Assert.Equal(new[] { @"localhost:3389\Employees" }, manager.GetUsersGroupDisplayName("alex@meldevia.local"));
        }

        [Fact]
        public void An_unreachable_directory_fails_the_connection_check()
        {
            // ADDomain is overridden with an address where the test expects no directory to
            // answer.
            var result = InOtherSite(new Dictionary<string, string> { ["ADDomain"] = "localhost:9" }, () =>
            {
                var connected = Ioc.Resolve<IADManager>().VerifyConnection(out var message);
                // The job runs in another application domain, so its outcome is passed back as a
                // string array through the domain's data slot.
                AppDomain.CurrentDomain.SetData("result", new[] { connected.ToString(), message });
            });

            Assert.Equal(new[] { "False", "Connect Error" }, result);
        }

        [Fact]
        public void Feature_toggles_change_how_principal_names_are_found()
        {
            // The lambda captures no locals (Editors is a static field), which lets it be handed
            // to another application domain.
            CrossAppDomainDelegate names = () =>
            {
                var manager = Ioc.Resolve<IADManager>();
                AppDomain.CurrentDomain.SetData("result", new[]
                {
                    manager.SearchUsers("Adele").Single().PrincipalName,
                    manager.GetGroupUsers(new[] { Editors }).Single().Users.Single().PrincipalName
                });
            };

            var bySid = InOtherSite(new Dictionary<string, string> { ["FeatureToggle:UseSidForPrincipalNameLookup"] = "true" }, names);
            var byContext = InOtherSite(new Dictionary<string, string> { ["FeatureToggle:TrustUserContextForLookup"] = "true" }, names);

            Assert.Equal(new[] { @"MELDEVIA\adele", @"MELDEVIA\adele" }, bySid);
            // With TrustUserContextForLookup, the searched user's name takes the upper-cased host
            // and port as its prefix, while group members keep the MELDEVIA\ form. With the SID
            // toggle, both give MELDEVIA\adele.
            Assert.Equal(new[] { @"LOCALHOST:3389\adele", @"MELDEVIA\adele" }, byContext);
        }

        /// <summary>
        /// Runs the job in a site of its own (another application domain, as after a restart) whose settings are changed.
        /// </summary>
        private static string[] InOtherSite(Dictionary<string, string> settings, CrossAppDomainDelegate job)
        {
            // Starts from the running test config and appends each setting to appSettings. A later
            // add with the same key overrides an earlier one.
            var config = XDocument.Load(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
            foreach (var setting in settings)
            {
                config.Root.Element("appSettings").Add(new XElement("add", new XAttribute("key", setting.Key), new XAttribute("value", setting.Value)));
            }
            var path = Path.GetTempFileName();
            config.Save(path);
            // The same ApplicationBase lets the new domain load the same assemblies;
            // ConfigurationFile points it at the changed copy.
            var domain = AppDomain.CreateDomain("site", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = path });
            try
            {
                // Static state is separate per application domain, so the new domain needs a
                // container built from its own settings before the job resolves anything.
                domain.DoCallBack(() => Ioc.Container = Global.BuildContainer());
                domain.DoCallBack(job);
                return (string[])domain.GetData("result");
            }
            finally
            {
                // Unloading in finally keeps a failing job from leaving the domain loaded; the
                // temporary config file is removed afterwards.
                AppDomain.Unload(domain);
                File.Delete(path);
            }
        }
    }
}
