/*
 * Integration tests for the profile image endpoint, called over HTTP through the fixture's
 * licensed client. The constructor adds a my-site and three users to the fake SharePoint state.
 * The test clears the cached pictures, requests images for several accounts, and compares the
 * bytes with the seeded photo or with fallback images embedded in the BLL assembly.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using Briretro.BLL.Controllers;
using Briretro.BLL.Factories;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    [Collection("Site")]
    public class ProfileImageTests
    {
        private const string Domain = "@meldevia.onmicrosoft.com";
        /// <summary>
        /// Seeded as the content of pattif's thumbnail and expected back byte for byte.
        /// </summary>
        private static readonly byte[] Photo = { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3 };
        private readonly SiteFixture _site;

        public ProfileImageTests(SiteFixture site)
        {
            _site = site;
            // xUnit builds a new instance for each test, so the seed first checks for the my-site
            // URL and adds the site and its users only once.
            SiteFixture.SeedSharePoint(state =>
            {
                if (state["sites"].Any(x => (string)x["url"] == "https://meldevia-my.sharepoint.localhost/"))
                {
                    return;
                }
                ((JArray)state["sites"]).Add(new JObject
                {
                    ["url"] = "https://meldevia-my.sharepoint.localhost/",
                    ["rootWeb"] = JObject.Parse("{ 'title': 'My Site', 'lists': [ { 'title': 'User Photos', 'templateType': 109, 'items': [ { 'id': 1, 'folder': 'Profile Pictures', 'name': 'pattif_MThumb.jpg', 'file': { 'content': '" + Convert.ToBase64String(Photo) + "' } } ] }, { 'title': 'Documents', 'url': 'Shared Documents', 'templateType': 101, 'items': [ { 'id': 1, 'name': 'joniS.jpg', 'file': { 'content': 'AQID' } } ] } ] }")
                });
                // pattif's picture URL points at the seeded file in User Photos, lidiah's at a
                // file that list does not contain, and jonis's at the Documents library instead.
                foreach (var name in new[] { "pattif", "lidiah", "jonis" })
                {
                    ((JArray)state["users"]).Add(new JObject { ["upn"] = name + Domain, ["displayName"] = name, ["pictureUrl"] = "https://meldevia-my.sharepoint.localhost/" + (name == "jonis" ? "Shared%20Documents/joniS.jpg" : "User%20Photos/Profile%20Pictures/" + name + "_MThumb.jpg") });
                }
            });
        }

        /// <summary>
        /// Reads an embedded resource under Briretro.BLL.Resources from the assembly holding
        /// ProfileImageController, giving the exact fallback bytes the endpoint is expected to
        /// return.
        /// </summary>
        private static byte[] Resource(string name)
        {
            using (var stream = typeof(ProfileImageController).Assembly.GetManifestResourceStream("Briretro.BLL.Resources." + name))
            using (var bytes = new MemoryStream())
            {
                stream.CopyTo(bytes);
                return bytes.ToArray();
            }
        }

        /// <summary>
        /// A null token sends the request without an Authorization header.
        /// </summary>
        private static HttpRequestMessage Request(string accountName, string token)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "api/meldevia/365/profileimage?accountName=" + Uri.EscapeDataString(accountName) + "&spHostUrl=https://meldevia.sharepoint.localhost/");
            if (token != null)
            {
                request.Headers.Add("Authorization", "Bearer " + token);
            }
            return request;
        }

        [Fact]
        public void Profile_image_gives_the_picture_file_of_the_profile_else_the_group_or_missing_picture()
        {
            var token = SignedInRequest.Token("adele" + Domain);
            using (new SignedInRequest("https://meldevia.sharepoint.localhost/", "Authorization: Bearer " + token))
            {
                Assert.True(Ioc.Resolve<ISharepointContextFactory>().ValidateToken());
                // Removes each account's cached picture, keyed by its claims login name, so that
                // earlier runs cannot decide the results.
                foreach (var account in new[] { "pattif", "lidiah", "nobody", "jonis" })
                {
                    Ioc.Resolve<ICacheManager>().Remove("ProfilePicture:i:0#.f|membership|" + account + Domain);
                }
            }
            Func<string, string, byte[]> image = (account, bearer) =>
            {
                var response = _site.Licensed.SendAsync(Request(account, bearer)).Result;
                // Every response is expected to carry image/jpg, including the PNG fallbacks.
                Assert.Equal("image/jpg", response.Content.Headers.ContentType.MediaType);
                return response.Content.ReadAsByteArrayAsync().Result;
            };

            Assert.Equal(Photo, image("pattif" + Domain, token));
            // This call without a token follows a call with one for the same account.
            Assert.Equal(Photo, image("pattif" + Domain, null));
            // An account name without the domain gets the group image.
            Assert.Equal(Resource("Group.png"), image("group", token));
            Assert.Equal(Resource("ProfilePictureMissing.png"), image("nobody" + Domain, token));
            Assert.Equal(Resource("ProfilePictureMissing.png"), image("lidiah" + Domain, token));
            // jonis's picture is stored outside User Photos and is requested without a token; the
            // missing-picture image is expected.
            Assert.Equal(Resource("ProfilePictureMissing.png"), image("jonis" + Domain, null));
        }
    }
}
