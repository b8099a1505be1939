/*
 * Checks three pieces of request handling: ClientCacheAttribute's Cache-Control header, a filter
 * that splits a comma-separated query value into an array argument, and IContextData's session id
 * lookup and cookie writing. The filter tests build minimal Web API contexts by hand, and the
 * context-data test uses SignedInRequest to supply a current HttpContext.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Routing;
using System.Web.Http.Filters;
using Briretro.BLL.Attributes;
using Briretro.BLL.Context;
using Briretro.BLL.IoC;
using Xunit;

namespace Backend.Tests
{
    [Collection("Site")]
    public class RequestHelperTests
    {
        /// <summary>
        /// The fixture parameter only places the class in the "Site" collection; the body keeps
        /// nothing.
        /// </summary>
        public RequestHelperTests(SiteFixture site)
        {
        }

        /// <summary>
        /// Builds an executed-action context holding just the request and a 200 response, runs the
        /// filter on it, and returns the response it may have changed.
        /// </summary>
        private static HttpResponseMessage Executed(ClientCacheAttribute attribute, string url)
        {
            var context = new HttpActionExecutedContext(new HttpActionContext { ControllerContext = new HttpControllerContext { Request = new HttpRequestMessage(HttpMethod.Get, url) } }, null)
            {
                Response = new HttpResponseMessage(HttpStatusCode.OK)
            };
            attribute.OnActionExecuted(context);
            return context.Response;
        }

        [Fact]
        public void Client_cache_sets_a_private_max_age_that_clients_may_change_or_turn_off()
        {
            var cacheControl = Executed(new ClientCacheAttribute { Hours = 2 }, "http://127.0.0.1:8080/api/x").Headers.CacheControl;
            Assert.True(cacheControl.Private);
            Assert.Equal(TimeSpan.FromHours(2), cacheControl.MaxAge);
            // Query values replace the attribute's hours only when AllowClientsToDecide is set:
            // one day plus zero hours gives a max-age of one day.
            Assert.Equal(TimeSpan.FromDays(1), Executed(new ClientCacheAttribute { Hours = 2, AllowClientsToDecide = true }, "http://127.0.0.1:8080/api/x?browserCacheDays=1&browserCacheHours=0").Headers.CacheControl.MaxAge);
            // noBrowserCache=true removes the header entirely, even without AllowClientsToDecide.
            Assert.Null(Executed(new ClientCacheAttribute { Hours = 2 }, "http://127.0.0.1:8080/api/x?noBrowserCache=true").Headers.CacheControl);
            var shared = new ClientCacheAttribute { Hours = 2, AllowClientsToDecide = true };
            Executed(shared, "http://127.0.0.1:8080/api/x?browserCacheDays=1&browserCacheHours=0");
            // The same attribute instance, used again without query values, falls back to its own
            // two hours, so one client's override does not stick to the attribute.
            Assert.Equal(TimeSpan.FromHours(2), Executed(shared, "http://127.0.0.1:8080/api/x").Headers.CacheControl.MaxAge);
        }

        [Fact]
        public void Comma_separated_querystring_becomes_the_array_argument()
        {
            // The space after the first comma must be trimmed away from "b".
            var context = new HttpActionContext { ControllerContext = new HttpControllerContext { Request = new HttpRequestMessage(HttpMethod.Get, "http://127.0.0.1:8080/api/x?ids=a, b,c"), RouteData = new HttpRouteData(new HttpRoute()) } };
            // The argument exists with a null value for the filter to replace.
            context.ActionArguments["ids"] = null;

            new RemoveQuerystringArraysFromSwaggerSchemaAttribute("ids").OnActionExecuting(context);

            Assert.Equal(new[] { "a", "b", "c" }, context.ActionArguments["ids"]);
        }

        [Fact]
        public void Session_id_comes_from_the_header_then_the_querystring()
        {
            var contextData = Ioc.Resolve<IContextData>();

            using (new SignedInRequest("http://127.0.0.1:8080/api/x?sessionId=from-query,2", "sessionId: from-header"))
            {
                // A sessionId header takes precedence over the query string.
                Assert.Equal("from-header", contextData.GetSessionId());
            }
            using (new SignedInRequest("http://127.0.0.1:8080/api/x?sessionId=from-query,2"))
            {
                // Without the header, the query value is used only up to the comma.
                Assert.Equal("from-query", contextData.GetSessionId());
                contextData.SetSessionCookie("session", "a");
                contextData.SetPersistantCookie("persistent", "b", DateTime.UtcNow.AddDays(1));
                // Both cookies are written to the current response with the given values.
                Assert.Equal(new[] { "a", "b" }, new[] { System.Web.HttpContext.Current.Response.Cookies["session"].Value, System.Web.HttpContext.Current.Response.Cookies["persistent"].Value });
            }
        }
    }
}
