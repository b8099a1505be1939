using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using System.Web.Http.Hosting;
using Briretro.BLL.Attributes;
using Briretro.BLL.Controllers;
using Briretro.BLL.WebApiFilters;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using Briretro.DAL.EF.DAL;
using Briretro.DAL.UnitOfWork;
using Xunit;

namespace Backend.Tests
{
    [Collection("Site")]
    public class FilterTests
    {
        public FilterTests(SiteFixture site)
        {
        }

        private static HttpResponseMessage Authorize(AuthorizationFilterAttribute filter)
        {
            using (var request = new HttpRequestMessage())
            {
                request.Properties[HttpPropertyKeys.DependencyScope] = new IocDependencyResolver(Ioc.Container);
                var controller = new HttpControllerDescriptor(new HttpConfiguration(), "Context", typeof(ContextController));
                var actionContext = new HttpActionContext(new HttpControllerContext { Request = request, ControllerDescriptor = controller },
                    new ReflectedHttpActionDescriptor(controller, typeof(ContextController).GetMethod(nameof(ContextController.Context))));
                filter.OnAuthorization(actionContext);
                return actionContext.Response;
            }
        }

        private static HttpResponseMessage AuthorizeAs(string user, MeldeviaRole role)
        {
            using (new SignedInRequest("https://meldevia.sharepoint.localhost/", "Authorization: Bearer " + SignedInRequest.Token(user)))
            {
                Assert.Null(Authorize(new ValidateTokenFilter()));
                return Authorize(new MeldeviaRoleMembersOnlyAttribute(role));
            }
        }

        [Fact]
        public void Token_check_refuses_a_request_without_a_valid_token()
        {
            using (new SignedInRequest("https://meldevia.sharepoint.localhost/"))
            {
                Assert.Equal(HttpStatusCode.Unauthorized, Authorize(new ValidateTokenFilter()).StatusCode);
            }
        }

        [Fact]
        public void Only_members_of_the_roles_pass()
        {
            SiteFixture.TokenWithRole("megan@meldevia.onmicrosoft.com", MeldeviaRole.Admin_Global_Admin);

            Assert.Null(AuthorizeAs("megan@meldevia.onmicrosoft.com", MeldeviaRole.Admin_Global_Admin));
            Assert.Equal(HttpStatusCode.Forbidden, AuthorizeAs("megan@meldevia.onmicrosoft.com", MeldeviaRole.Admin_Sitecollections_Admin).StatusCode);
        }
    }
}
