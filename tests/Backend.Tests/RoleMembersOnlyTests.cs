using System.Net;
using System.Net.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Hosting;
using Briretro.BLL.Attributes;
using Briretro.BLL.Factories;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using Briretro.DAL.EF.DAL;
using Briretro.DAL.UnitOfWork;
using Xunit;

namespace Backend.Tests
{
    [Collection("Site")]
    public class RoleMembersOnlyTests
    {
        public RoleMembersOnlyTests(SiteFixture site)
        {
        }

        private static HttpResponseMessage AuthorizeAs(string user, MeldeviaRole role)
        {
            using (new SignedInRequest("https://meldevia.sharepoint.localhost/", "Authorization: Bearer " + SignedInRequest.Token(user)))
            using (var request = new HttpRequestMessage())
            {
                Assert.True(Ioc.Resolve<ISharepointContextFactory>().ValidateToken());
                request.Properties[HttpPropertyKeys.DependencyScope] = new IocDependencyResolver(Ioc.Container);
                var actionContext = new HttpActionContext(new HttpControllerContext { Request = request }, new ReflectedHttpActionDescriptor());
                new MeldeviaRoleMembersOnlyAttribute(role).OnAuthorization(actionContext);
                return actionContext.Response;
            }
        }

        [Fact]
        public void Only_members_of_the_roles_pass()
        {
            using (var unitOfWork = Ioc.Resolve<IUnitOfWork>())
            {
                var megan = Ioc.Resolve<PrincipalManager>().EnsurePrincipal(new PrincipalDto { LoginName = "i:0#.f|membership|megan@meldevia.onmicrosoft.com", Type = PrincipalType.User });
                unitOfWork.GetRepository<PrincipalRole>().Add(new PrincipalRole { PrincipalID = megan.PrincipalID, Role = nameof(MeldeviaRole.Admin_Global_Admin) });
                unitOfWork.SaveChanges();
            }

            Assert.Null(AuthorizeAs("megan@meldevia.onmicrosoft.com", MeldeviaRole.Admin_Global_Admin));
            Assert.Equal(HttpStatusCode.Forbidden, AuthorizeAs("megan@meldevia.onmicrosoft.com", MeldeviaRole.Admin_Sitecollections_Admin).StatusCode);
        }
    }
}
