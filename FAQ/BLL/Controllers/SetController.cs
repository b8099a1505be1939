/*
 * Exposes FAQ set and web part view endpoints, each handing straight to the injected IFaqManager
 * and returning its result with a 200 response. Access is checked in two layers: role attributes
 * on some actions, and for anything touching global sets an extra IRightsManager check that only
 * OrganizationOwner passes, returning 401 before the manager is called.
 */
using FAQ.BLL.Managers;
using FAQ.BLL.Models.dto;
using System;
using System.Linq;
using System.Web.Http;
using Briretro.BLL.Attributes;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;

namespace FAQ.BLL.Controllers
{
    [RoutePrefix("api/meldevia/faq")]
    public class SetController : ApiController
    {
        private readonly IFaqManager _faqManager;
        private readonly IRightsManager _rightsManager;

        public SetController(IFaqManager faqManager,  IRightsManager rightsManager)
        {
            _faqManager = faqManager;
            _rightsManager=rightsManager;

        }


        [Route("sets")]
        [HttpGet]
        [MeldeviaRoleMembersOnly(MeldeviaRole.OrganizationContributor, MeldeviaRole.OrganizationOwner)]
        public IHttpActionResult GetAllSetsIncludingWebpartSpecific()
        {
            // Passing false asks for every set, not only global ones.
            return Ok(_faqManager.GetSets(false).ToList());
        }

        [Route("sets/global")]
        [HttpGet]
        public IHttpActionResult GetSetsGlobalOnly()
        {
            return Ok(_faqManager.GetSets(true).ToList());
        }


        [Route("sets")]
        [HttpPost]
        public IHttpActionResult AddSet(SetDto set)
        {
            // Only creating a global set needs the owner role; a non-global set gets no rights
            // check here.
            if (set.IsGlobal &&  !UserHasAccessToGlobalSets())
            {
                return Unauthorized();
            }
            // The returned DTO is the object the manager filled in, so it carries any generated
            // set, category and question ids.
            var addedSet = _faqManager.AddOrUpdateSet(set);

            return Ok(addedSet);
        }


        [Route("sets")]
        [HttpPut]
        public IHttpActionResult UpdateSet([FromBody] SetDto set)
        {  
            // Same gate as AddSet; both routes end in the same manager call.
            if (set.IsGlobal &&  !UserHasAccessToGlobalSets())
            {
                return Unauthorized();
            }
            var updated = _faqManager.AddOrUpdateSet(set);

            return Ok(updated);
        }

        

        [Route("sets/{id}/makeGlobal")]
        [MeldeviaRoleMembersOnly(MeldeviaRole.OrganizationContributor, MeldeviaRole.OrganizationOwner)]
        [HttpPut]
        public IHttpActionResult MakeGlobal(Guid id)
        {
            if (!UserHasAccessToGlobalSets())
            {
                return Unauthorized();
            }
            // Returns 200 even when no set has this id, since the manager then does nothing.
            _faqManager.SetFAQSetAsGlobal(id);
            return Ok();
        }


        [Route("sets/{id}")]
        [MeldeviaRoleMembersOnly(MeldeviaRole.OrganizationContributor, MeldeviaRole.OrganizationOwner)]
        [HttpDelete]
        public IHttpActionResult DeleteSet(Guid id)
        {
            _faqManager.DeleteSet(id);
            return Ok(id);
        }


        [Route("view/{webpartId}")]
        [HttpGet]
        public IHttpActionResult GetView(Guid webpartId)
        {
            var view = _faqManager.GetView(webpartId.ToString());
            return Ok(view);
        }


        [Route("view")]
        [HttpPost]
        public IHttpActionResult AddView(ViewDto view)
        {
            // No rights check, though the manager may delete the view's previous non-global set.
            var addedView = _faqManager.AddOrUpdateView(view);

            return Ok(addedView);
        }

        /// <summary>
        /// Contributors fail this even where the role attribute admits them.
        /// </summary>
        private bool UserHasAccessToGlobalSets()
        {
            return _rightsManager.IsCurrentUserInAnyMeldeviaRole(new MeldeviaRole[] { MeldeviaRole.OrganizationOwner });
        }
    }
}
