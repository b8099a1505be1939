/*
 * Runs the bundle pages in-process and checks what each one serves, and checks the CSS-generator
 * API routes through the fixture's licensed HTTP client. Before each test, Configure swaps
 * top-level elements of the stored configuration. Open then runs a Page on a signed-in request and
 * captures the content type, the body and the redirect location. Referer headers carry the site
 * path that the CSS, script and style pages match against their configFilter values. The longest
 * matching filter wins, and with no match or no referrer the entry without a filter is served.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web;
using System.Web.Hosting;
using System.Web.UI;
using System.Xml.Linq;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using Briretro.DAL.EF.DAL;
using Briretro.DAL.UnitOfWork;
using GUI.Web.Base.Bundles;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// All classes in the "Site" collection share one SiteFixture and xUnit runs them one after
    /// another. That matters here because every test rewrites the same stored configuration.
    /// </summary>
    [Collection("Site")]
    public class BundleTests
    {
        /// <summary>
        /// Used only by PostCss, which sends its requests through the fixture's Licensed client.
        /// </summary>
        private readonly SiteFixture _site;

        public BundleTests(SiteFixture site)
        {
            _site = site;
        }

        /// <summary>
        /// Resolves a virtual path while a request scope is open and returns it after the scope is
        /// disposed, so callers get a plain file path.
        /// </summary>
        private static string MapPath(string path)
        {
            using (new SignedInRequest("http://127.0.0.1:8080/"))
            {
                return HostingEnvironment.MapPath(path);
            }
        }

        /// <summary>
        /// Holds the parts of a page result that the tests assert on. A field stays null when the
        /// page never sets it, for example RedirectLocation when there is no redirect.
        /// </summary>
        private class Response
        {
            public string ContentType;
            public string Body;
            public string RedirectLocation;
        }

        /// <summary>Runs the page on a request of the site, as the host does.</summary>
        private static Response Open(Page page, string url, params string[] headers)
        {
            // The request scope writes the response into this writer, so the body is read from it
            // only after the flush.
            var output = new StringWriter();
            using (new SignedInRequest(output, url, headers))
            {
                var context = HttpContext.Current;
                context.ApplicationInstance = new HttpApplication();
                page.ProcessRequest(context);
                // Response output is buffered; without this flush the writer could still be empty
                // when Body is read.
                context.Response.Flush();
                // Everything is read inside the using block, before the request scope is disposed.
                return new Response { ContentType = context.Response.ContentType, Body = output.ToString(), RedirectLocation = context.Response.RedirectLocation };
            }
        }

        /// <summary>Puts the elements in the Meldevia configuration in place of those of the same names.</summary>
        private static void Configure(params XElement[] elements)
        {
            // Reads the stored configuration document, edits its root, and writes it back with
            // SaveMeldeviaConfiguration. The edit lasts for later tests too.
            var configurationManager = Ioc.Resolve<IConfigurationManager>();
            var configuration = configurationManager.GetMeldeviaConfiguration(false, true);
            // Removes every existing child that shares a name with any given element. Passing two
            // CssGenerator elements therefore drops all old CssGenerator entries before both are
            // added. Elements whose names are not passed stay unchanged.
            configuration.Root.Elements().Where(x => elements.Any(e => e.Name == x.Name)).Remove();
            configuration.Root.Add(elements);
            configurationManager.SaveMeldeviaConfiguration(configuration);
        }

        /// <summary>
        /// Builds a CssGenerator element with a SelectedTheme and a single PrimaryColor style. A
        /// null filter adds no attribute, because LINQ to XML skips null content, and that makes
        /// the entry the unfiltered default.
        /// </summary>
        private static XElement Css(string configFilter, string primaryColor, string theme = "main")
        {
            return new XElement("CssGenerator", configFilter == null ? null : new XAttribute("configFilter", configFilter),
                new XElement("SelectedTheme", theme), new XElement("Styles", new XElement("PrimaryColor", primaryColor)));
        }

        /// <summary>
        /// Returns a raw "Name: value" header line whose value is the test host origin followed by
        /// the given path.
        /// </summary>
        private static string Referer(string path)
        {
            return "Referer: https://meldevia.sharepoint.localhost" + path;
        }

        [Fact]
        public void Configuration_page_serves_the_configuration_without_server_only_elements()
        {
            // The Secret child carries serverOnly="true", so it must be left out of the served
            // script while its sibling Title stays.
            Configure(new XElement("Manual", new XElement("Title", "Handbook"), new XElement("Secret", new XAttribute("serverOnly", "true"), "hidden")));

            var response = Open(new Configuration(), "http://127.0.0.1:8080/Base/Bundles/Configuration.aspx");

            Assert.Equal("text/javascript", response.ContentType);
            Assert.StartsWith("var meldeviaConfiguration = {", response.Body);
            // Manual is serialized with Title as its only member, so the serverOnly child is
            // dropped entirely, not just blanked.
            Assert.Contains("\"Manual\":{\"Title\":\"Handbook\"}", response.Body);
            Assert.DoesNotContain("hidden", response.Body);
        }

        [Fact]
        public void Css_page_serves_the_configuration_with_the_longest_matching_filter_and_its_theme()
        {
            // Both "/sites/" and "/sites/hr/" are prefixes of "/sites/hr/default.aspx", and the
            // longer one must win. Its theme "dark" adds that theme's BackgroundColor after
            // PrimaryColor. The attribute name "unigueId" is used as it stands.
            Configure(Css(null, "black"), Css("/sites/", "blue"), Css("/sites/hr/", "red", "dark"),
                new XElement("MeldeviaThemes", new XElement("Theme", new XAttribute("unigueId", "dark"), new XElement("BackgroundColor", "#000"))));

            var hr = Open(new CssGenerator(), "http://127.0.0.1:8080/Base/Bundles/CssGenerator.aspx", Referer("/sites/hr/default.aspx"));
            // "/sites/sales/" matches only "/sites/", so the expected color is blue.
            var sites = Open(new CssGenerator(), "http://127.0.0.1:8080/Base/Bundles/CssGenerator.aspx", Referer("/sites/sales/"));
            // "/teams/x/" matches no filter, so the entry without a configFilter (black) is
            // served.
            var other = Open(new CssGenerator(), "http://127.0.0.1:8080/Base/Bundles/CssGenerator.aspx", Referer("/teams/x/"));

            Assert.Equal("text/css", hr.ContentType);
            Assert.Equal(":root {\n    --PrimaryColor: red;\n    --BackgroundColor: #000;\n}\n", hr.Body);
            Assert.Equal(":root {\n    --PrimaryColor: blue;\n}\n", sites.Body);
            Assert.Equal(":root {\n    --PrimaryColor: black;\n}\n", other.Body);

            var configurationManager = Ioc.Resolve<IConfigurationManager>();
            var configuration = configurationManager.GetMeldeviaConfiguration(false, true);
            // Removing every CssGenerator element shows that the page still answers with text/css
            // and an empty body, not an error.
            configuration.Root.Elements("CssGenerator").Remove();
            configurationManager.SaveMeldeviaConfiguration(configuration);
            var unconfigured = Open(new CssGenerator(), "http://127.0.0.1:8080/Base/Bundles/CssGenerator.aspx", Referer("/teams/x/"));
            Assert.Equal(("text/css", ""), (unconfigured.ContentType, unconfigured.Body));
        }

        [Fact]
        public void Custom_script_and_style_pages_serve_the_file_of_the_longest_matching_filter()
        {
            // The scripts have filters "/sites/" and "/sites/hr/", while styling has only
            // "/sites/hr/". The CssGenerator entries are replaced as well, so the direct-load
            // check below has a known default.
            Configure(new XElement("CustomJs", new XAttribute("configFilter", "/sites/")), new XElement("CustomJs", new XAttribute("configFilter", "/sites/hr/")),
                new XElement("CustomStyling", new XAttribute("configFilter", "/sites/hr/")), Css(null, "black"), Css("/sites/", "blue"));
            // Uses the local storage emulator connection string and the container name the storage
            // manager itself uses.
            var container = CloudStorageAccount.Parse("UseDevelopmentStorage=true").CreateCloudBlobClient().GetContainerReference(FileStorageManager.ContainerName);
            container.CreateIfNotExists(BlobContainerPublicAccessType.Blob);
            // Blob names append the URL-encoded filter, so "/sites/" becomes "%2fsites%2f" between
            // "customscripts" and ".js". The unfiltered blob has no suffix.
            container.GetBlockBlobReference("CustomJavascript/customscripts" + HttpUtility.UrlEncode("/sites/") + ".js").UploadText("sites();");
            container.GetBlockBlobReference("CustomJavascript/customscripts" + HttpUtility.UrlEncode("/sites/hr/") + ".js").UploadText("hr();");
            container.GetBlockBlobReference("CustomStyles/customstyles" + HttpUtility.UrlEncode("/sites/hr/") + ".css").UploadText("h1 { color: red; }");
            // Deleting the unfiltered stylesheet makes the no-match and no-referrer style requests
            // expect an empty body.
            container.GetBlockBlobReference("CustomStyles/customstyles.css").DeleteIfExists();
            container.GetBlockBlobReference("CustomJavascript/customscripts.js").UploadText("all();");

            var hrScripts = Open(new CustomScripts(), "http://127.0.0.1:8080/Base/Bundles/CustomScripts.aspx", Referer("/sites/hr/"));
            var salesScripts = Open(new CustomScripts(), "http://127.0.0.1:8080/Base/Bundles/CustomScripts.aspx", Referer("/sites/sales/"));
            var hrStyles = Open(new CustomStyles(), "http://127.0.0.1:8080/Base/Bundles/CustomStyling.aspx", Referer("/sites/hr/"));
            var otherStyles = Open(new CustomStyles(), "http://127.0.0.1:8080/Base/Bundles/CustomStyling.aspx", Referer("/teams/x/"));

            Assert.Equal("text/javascript", hrScripts.ContentType);
            Assert.Equal("hr();", hrScripts.Body);
            // "/sites/sales/" matches only the "/sites/" script filter.
            Assert.Equal("sites();", salesScripts.Body);
            Assert.Equal("text/css", hrStyles.ContentType);
            Assert.Equal("h1 { color: red; }", hrStyles.Body);
            // "/teams/x/" matches no styling filter and no unfiltered stylesheet exists, so the
            // body is empty.
            Assert.Equal("", otherStyles.Body);

            // Without a referrer (a direct load) the three pages serve what has no filter.
            Assert.Equal(":root {\n    --PrimaryColor: black;\n}\n", Open(new CssGenerator(), "http://127.0.0.1:8080/Base/Bundles/CssGenerator.aspx").Body);
            // With no referrer the script page serves the unfiltered "customscripts.js" blob.
            Assert.Equal("all();", Open(new CustomScripts(), "http://127.0.0.1:8080/Base/Bundles/CustomScripts.aspx").Body);
            Assert.Equal("", Open(new CustomStyles(), "http://127.0.0.1:8080/Base/Bundles/CustomStyling.aspx").Body);
        }

        [Fact]
        public void Redirect_page_sends_wizdomsuccess_to_the_support_site_only()
        {
            // Only this redirTo value produces a redirect.
            var success = Open(new Redirect(), "http://127.0.0.1:8080/Base/Bundles/Redirect.aspx?redirTo=WizdomSuccess");
            var other = Open(new Redirect(), "http://127.0.0.1:8080/Base/Bundles/Redirect.aspx?redirTo=elsewhere");

            Assert.Equal("https://support.vendor.example/hc/en-us/categories/360002157411-Intranet-Enterprise", success.RedirectLocation);
            // Any other redirTo value leaves RedirectLocation unset, so it reads back null.
            Assert.Null(other.RedirectLocation);
        }

        [Fact]
        public void Templates_page_serves_the_modules_templates()
        {
            const string Overview = "Noticeboard/Templates/ViewTemplates/Webpart/Overview/default.html";
            // Reads the template file from disk so the page output can be compared with its exact
            // JSON-escaped text.
            var shipped = File.ReadAllText(MapPath("~/Modules/" + Overview));

            var response = Open(new Templates(), "http://127.0.0.1:8080/Base/Bundles/Templates.aspx");

            Assert.Equal("application/javascript", response.ContentType);
            // The body maps each template path, relative to the Modules folder, to its content
            // serialized as a JSON string.
            Assert.Contains("\"" + Overview + "\":" + Newtonsoft.Json.JsonConvert.SerializeObject(shipped), response.Body);
            // Templates under Noticeboard/SearchSite/ must not appear in the bundle.
            Assert.DoesNotContain("Noticeboard/SearchSite/", response.Body);
        }

        [Fact]
        public void Translations_page_serves_the_translations_that_the_translation_manager_uses()
        {
            var shipped = File.ReadAllText(MapPath(TranslationManager.TranslationsFile));

            var response = Open(new Translations(), "http://127.0.0.1:8080/Base/Bundles/Translations.aspx");

            Assert.Equal("application/javascript", response.ContentType);
            // The translations file is embedded verbatim as a script variable assignment.
            Assert.Equal("var meldeviaTranslations = " + shipped + ";", response.Body);
            using (new SignedInRequest("http://127.0.0.1:8080/"))
            {
                var translationManager = Ioc.Resolve<Briretro.BLL.Managers.Contracts.ITranslationManager>();
                // For 1030 the known key "Page" translates to "Side".
                Assert.Equal("Side", translationManager.Translate("Page", 1030, false));
                // With the last argument true, a key that has no translation comes back unchanged.
                Assert.Equal("Untranslated", translationManager.Translate("Untranslated", 1030, true));
                // For 1033 with the last argument false, the result is null rather than the key.
                Assert.Null(translationManager.Translate("Page", 1033, false));
            }
        }

        private HttpStatusCode PostCss(string user, string route, object body)
        {
            // SPHostUrl is added as the only query string, and the body is the anonymous object
            // serialized as JSON.
            var request = new HttpRequestMessage(HttpMethod.Post, "api/meldevia/365/cssgenerator/" + route + "?SPHostUrl=https://meldevia.sharepoint.localhost/")
            {
                Content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")
            };
            request.Headers.Add("Authorization", "Bearer " + SignedInRequest.Token(user));
            // Blocks on the send and returns only the status code; callers check effects through
            // the CSS page.
            return _site.Licensed.SendAsync(request).Result.StatusCode;
        }

        private static string CssFor(string path)
        {
            // Returns the CSS page body for a request whose referrer is the given site path.
            return Open(new CssGenerator(), "http://127.0.0.1:8080/Base/Bundles/CssGenerator.aspx", Referer(path)).Body;
        }

        [Fact]
        public void Css_routes_add_change_and_remove_configurations_that_the_css_page_serves_to_module_managers_only()
        {
            // Only the designer account is given the modules role here. The reader account used
            // below is expected to get Forbidden.
            SiteFixture.TokenWithRole("cssdesigner@meldevia.onmicrosoft.com", MeldeviaRole.Modules_Global_Any);
            Configure(Css(null, "black"), Css("/sites/hr/", "red"));
            const string black = ":root {\n    --PrimaryColor: black;\n}\n", red = ":root {\n    --PrimaryColor: red;\n}\n";

            Assert.Equal(HttpStatusCode.OK, PostCss("cssdesigner@meldevia.onmicrosoft.com", "addconfiguration", new { ConfigFilter = "/sites/sales/" }));
            // Renames the "/sites/hr/" filter to "/sites/finance/" and keeps its red color.
            Assert.Equal(HttpStatusCode.OK, PostCss("cssdesigner@meldevia.onmicrosoft.com", "changeconfigfilter", new { OldConfigFilter = "/sites/hr/", NewConfigFilter = "/sites/finance/" }));

            var filters = Ioc.Resolve<IConfigurationManager>().GetMeldeviaConfiguration().Root.Elements("CssGenerator").Select(x => (string)x.Attribute("configFilter"));
            // Stored order after the two calls: the unfiltered entry, the renamed entry still in
            // the old hr entry's place, then the added sales entry at the end.
            Assert.Equal(new[] { null, "/sites/finance/", "/sites/sales/" }, filters);
            // The newly added "/sites/sales/" entry serves the same CSS as the unfiltered entry.
            Assert.Equal(black, CssFor("/sites/sales/"));
            Assert.Equal(red, CssFor("/sites/finance/"));
            // "/sites/hr/" no longer has an entry of its own, so it falls back to black.
            Assert.Equal(black, CssFor("/sites/hr/"));

            Assert.Equal(HttpStatusCode.Forbidden, PostCss("cssreader@meldevia.onmicrosoft.com", "removeconfiguration", new { ConfigFilter = "/sites/finance/" }));
            // The forbidden removal left the configuration unchanged.
            Assert.Equal(red, CssFor("/sites/finance/"));
            Assert.Equal(HttpStatusCode.OK, PostCss("cssdesigner@meldevia.onmicrosoft.com", "removeconfiguration", new { ConfigFilter = "/sites/finance/" }));
            // After the permitted removal, "/sites/finance/" falls back to the unfiltered black.
            Assert.Equal(black, CssFor("/sites/finance/"));
        }
    }
}
