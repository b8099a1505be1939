/*
 * Saves script or style templates through the API, with the licence filter removed, and checks
 * which content the bundle pages serve. Each page is run directly on a hand-built request whose
 * Referer names the SharePoint page being viewed. A common template goes to every page. A local
 * one is tied to a configuration filter and is served only to pages under that filter. Deleting,
 * removing the configuration and rebuilding the bundles each take content back out.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.UI;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using Briretro.DAL.EF.DAL;
using Briretro.DAL.UnitOfWork;
using GUI.Web.Base.Bundles;
using Xunit;

namespace Backend.Tests
{
    [Collection("Site")]
    public class TemplateTests
    {
        private readonly SiteFixture _site;

        public TemplateTests(SiteFixture site)
        {
            _site = site;
        }

        /// <summary>Runs the bundle page on a request from a page of the site.</summary>
        private static string Open(Page page, string referrerPath)
        {
            var output = new StringWriter();
            // The page writes its response into the StringWriter, and the Referer tells it which
            // SharePoint page asked.
            using (new SignedInRequest(output, "http://127.0.0.1:8080/Base/Bundles/page.aspx", "Referer: https://meldevia.sharepoint.localhost" + referrerPath))
            {
                HttpContext.Current.ApplicationInstance = new HttpApplication();
                page.ProcessRequest(HttpContext.Current);
                // The response is flushed so its buffered body reaches the writer before the
                // writer is read.
                HttpContext.Current.Response.Flush();
                return output.ToString();
            }
        }

        [Theory]
        [InlineData("scripttemplates", "CustomJs")]
        [InlineData("styletemplates", "CustomStyling")]
        public async Task Templates_are_saved_and_bundled_per_configuration_into_the_file_the_bundle_page_serves(string route, string configurationElement)
        {
            Func<string, string> bundle = path => Open(route == "scripttemplates" ? new CustomScripts() : (Page)new CustomStyles(), path);
            var token = SiteFixture.TokenWithRole("templatedesigner@meldevia.onmicrosoft.com", MeldeviaRole.Modules_Global_Any);
            // A fresh id keeps names, paths and filters unique in the shared database across runs.
            var id = Guid.NewGuid().ToString("N");
            var filter = "/sites/" + id + "/";
            var common = "/* common " + id + " */";
            var local = "/* local " + id + " */";

            var saved = await _site.Send(HttpMethod.Put, "api/meldevia/365/" + route, token, new { Name = "Common " + id, Content = common });
            var savedLocal = await _site.Send(HttpMethod.Put, "api/meldevia/365/" + route, token, new { Name = "Local " + id, Content = local, ConfigFilter = filter });
            Assert.Equal(HttpStatusCode.OK, (await _site.Send(HttpMethod.Post, "api/meldevia/365/" + route + "/addconfiguration", token, new { ConfigFilter = filter })).Status);
            var listed = (await _site.Send(HttpMethod.Get, "api/meldevia/365/" + route, token)).Body;

            // The path comes from the name: "Common <id>" becomes "common-<id>".
            Assert.Equal(new[] { "common-" + id, "local-" + id }, new[] { (string)saved.Body["Path"], (string)savedLocal.Body["Path"] });
            Assert.Equal(local, (string)listed.Single(x => (string)x["Path"] == "local-" + id)["Content"]);
            Assert.Contains(filter, Ioc.Resolve<IConfigurationManager>().GetMeldeviaConfiguration().Root.Elements(configurationElement).Select(x => (string)x.Attribute("configFilter")));
            Assert.Contains(common, bundle(filter + "default.aspx"));
            // A page under the filter gets the common content, with the local content last. A site
            // path outside the filter gets no local content.
            Assert.EndsWith(local, bundle(filter + "default.aspx"));
            Assert.DoesNotContain(local, bundle("/sites/other" + id + "/"));

            // This user was given no role, so the delete is refused with Forbidden and the
            // template stays.
            Assert.Equal(HttpStatusCode.Forbidden, (await _site.Send(HttpMethod.Delete, "api/meldevia/365/" + route + "/local-" + id, SignedInRequest.Token("templatereader@meldevia.onmicrosoft.com"))).Status);
            Assert.Equal(HttpStatusCode.OK, (await _site.Send(HttpMethod.Delete, "api/meldevia/365/" + route + "/local-" + id, token)).Status);
            Assert.DoesNotContain(local, bundle(filter));
            Assert.Equal(HttpStatusCode.OK, (await _site.Send(HttpMethod.Post, "api/meldevia/365/" + route + "/removeconfiguration", token, new { ConfigFilter = filter })).Status);
            Assert.DoesNotContain(filter, Ioc.Resolve<IConfigurationManager>().GetMeldeviaConfiguration().Root.Elements(configurationElement).Select(x => (string)x.Attribute("configFilter")));
            Assert.Equal(HttpStatusCode.OK, (await _site.Send(HttpMethod.Delete, "api/meldevia/365/" + route + "/common-" + id, token)).Status);
            // The bundles are rebuilt after the common template is deleted, so the root bundle no
            // longer holds its content.
            Assert.Equal(HttpStatusCode.OK, (await _site.Send(HttpMethod.Post, "api/meldevia/365/" + route + "/bundleAll", token)).Status);
            Assert.DoesNotContain(common, bundle("/"));
        }
    }
}
