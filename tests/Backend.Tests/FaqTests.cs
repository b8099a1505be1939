using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http.Results;
using Briretro.BLL.Factories;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using Briretro.DAL.EF.DAL;
using Briretro.DAL.UnitOfWork;
using FAQ.BLL.Controllers;
using FAQ.BLL.Models.dto;
using Xunit;

namespace Backend.Tests
{
    [Collection("Site")]
    public class FaqTests
    {
        public FaqTests(SiteFixture site)
        {
        }

        private static T Content<T>(System.Web.Http.IHttpActionResult result)
        {
            return ((OkNegotiatedContentResult<T>)result).Content;
        }

        private static SignedInRequest SignInAsOwner()
        {
            var request = new SignedInRequest("https://meldevia.sharepoint.localhost/", "Authorization: Bearer " + SignedInRequest.Token("adele@meldevia.onmicrosoft.com"));
            Assert.True(Ioc.Resolve<ISharepointContextFactory>().ValidateToken());
            var adele = Ioc.Resolve<IPrincipalManager>().GetCurrentPrincipal();
            using (var unitOfWork = Ioc.Resolve<IUnitOfWork>())
            {
                if (!unitOfWork.GetRepository<PrincipalRole>().Query().Any(x => x.PrincipalID == adele.PrincipalID && x.Role == "OrganizationOwner"))
                {
                    unitOfWork.GetRepository<PrincipalRole>().Add(new PrincipalRole { PrincipalID = adele.PrincipalID, Role = nameof(MeldeviaRole.OrganizationOwner) });
                    unitOfWork.SaveChanges();
                }
            }
            return request;
        }

        private static SetDto NewSet(string title, bool isGlobal)
        {
            return new SetDto
            {
                Title = title,
                IsGlobal = isGlobal,
                Categories = new List<CategoryDto>
                {
                    new CategoryDto { Title = "Travel", Questions = new List<QuestionDto> { new QuestionDto { Question = "Who books?", Answer = "You", ModernIcon = new IconDto { Name = "Airplane" } } } }
                }
            };
        }

        [Fact]
        public void Sets_and_views_are_kept_in_table_storage()
        {
            using (SignInAsOwner())
            {
                var controller = Ioc.Resolve<SetController>();
                var global = Content<SetDto>(controller.AddSet(NewSet("Global " + Guid.NewGuid(), true)));
                var view = new ViewDto { WebpartId = Guid.NewGuid().ToString(), PageUrl = "https://meldevia.sharepoint.localhost/faq.aspx", FaqSet = NewSet("Local " + Guid.NewGuid(), false) };
                Content<ViewDto>(controller.AddView(view));

                var saved = Content<ViewDto>(controller.GetView(new Guid(view.WebpartId)));
                Assert.Equal(new[] { "root", "Travel" }, saved.FaqSet.Categories.Select(x => x.Title));
                Assert.Equal("Airplane", saved.FaqSet.Categories[1].Questions.Single().ModernIcon.Name);
                var globalOnly = Content<List<SetDto>>(controller.GetSetsGlobalOnly());
                Assert.Contains(globalOnly, x => x.Id == global.Id);
                Assert.DoesNotContain(globalOnly, x => x.Id == saved.FaqSet.Id);

                controller.MakeGlobal(saved.FaqSet.Id);
                Assert.Contains(Content<List<SetDto>>(controller.GetSetsGlobalOnly()), x => x.Id == saved.FaqSet.Id);
                controller.DeleteSet(global.Id);
                Assert.DoesNotContain(Content<List<SetDto>>(controller.GetAllSetsIncludingWebpartSpecific()), x => x.Id == global.Id);
            }
        }

        [Fact]
        public void Only_organization_owners_add_global_sets()
        {
            using (new SignedInRequest("https://meldevia.sharepoint.localhost/", "Authorization: Bearer " + SignedInRequest.Token("megan@meldevia.onmicrosoft.com")))
            {
                Assert.True(Ioc.Resolve<ISharepointContextFactory>().ValidateToken());

                Assert.IsType<UnauthorizedResult>(Ioc.Resolve<SetController>().AddSet(NewSet("Global", true)));
            }
        }
    }
}
