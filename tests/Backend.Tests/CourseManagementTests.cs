using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web.Http;
using CourseManagement.BLL.Attributes;
using CourseManagement.BLL.Objects;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// Nothing in the site applies SignupExceptionHandlingAttribute: this controller does, as its callers would.
    /// </summary>
    [RoutePrefix("api/tests/signup")]
    public class SignupTestController : ApiController
    {
        [HttpGet, Route("full"), SignupExceptionHandling]
        public string Full()
        {
            throw new SignupException("The course is full");
        }

        [HttpGet, Route("broken"), SignupExceptionHandling]
        public string Broken()
        {
            throw new InvalidOperationException("Not about signing up");
        }
    }

    [Collection("Site")]
    public class CourseManagementTests
    {
        private readonly SiteFixture _site;

        public CourseManagementTests(SiteFixture site)
        {
            _site = site;
        }

        private async Task<HttpResponseMessage> SignedInGet(string url)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url + "?SPHostUrl=https://meldevia.sharepoint.localhost/");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", SignedInRequest.Token("adele@meldevia.onmicrosoft.com"));
            return await _site.Licensed.SendAsync(request);
        }

        [Fact]
        public async Task Signup_exceptions_answer_500_with_their_message_and_others_are_passed_on()
        {
            var full = await SignedInGet("api/tests/signup/full");
            Assert.Equal(HttpStatusCode.InternalServerError, full.StatusCode);
            Assert.Equal("The course is full", await full.Content.ReadAsStringAsync());

            var broken = await SignedInGet("api/tests/signup/broken");
            Assert.Equal(HttpStatusCode.InternalServerError, broken.StatusCode);
            Assert.Equal("An error has occurred.", (string)JObject.Parse(await broken.Content.ReadAsStringAsync())["Message"]);
        }
    }
}
