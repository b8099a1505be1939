using System;
using System.Xml;
using System.Xml.Serialization;
using TemplateManager.BLL.Actions;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;
using WIZ = Briretro.BLL.Utilities;

namespace TemplateManager.BLL.Actions
{
    /// <summary>
    /// Returns a term set by Id or by Name, creating it if missing. Site scope uses the site
    /// collection group, Tenant scope the global group on the admin context.
    /// </summary>
    [Serializable]
    public class CreateTermSetAction : SiteProvisioningAction
    {
        /// <summary>
        /// The scope at which to provision the term set: site or tenant
        /// </summary>
        [XmlAttribute("scope")]
        public ActionScope Scope { get; set; }

        /// <summary>
        /// The name of the term set to create
        /// </summary>
        [XmlAttribute("name")]
        public string Name { get; set; }

        /// <summary>
        /// The id of the term set 
        /// </summary>
        [XmlAttribute("id")]
        public string Id { get; set; }

        protected override object Execute(ActionUtils actionUtils)
        {
            ClientContext scopedCtx = null;

            // Only Site and Tenant are accepted. Web and every other scope throw.
            if (Scope == ActionScope.Site)
            {
                scopedCtx = actionUtils.Context;
            }
            else if (Scope == ActionScope.Tenant)
            {
                scopedCtx = actionUtils.SharepointContextFactory.GetAppOnlyAdminClientContext();
            }
            else
                throw new ArgumentException();

            var termStore = TaxonomySession.GetTaxonomySession(scopedCtx).GetDefaultSiteCollectionTermStore();
            // DefaultLanguage is needed for CreateTermSet below. It is fetched by the next
            // ExecuteQueryRetry.
            scopedCtx.Load(termStore, s => s.Id, s => s.DefaultLanguage);

            TermGroup group = null;
            if (Scope == ActionScope.Site)
            {
                // true creates the site collection group when it does not exist yet.
                group = termStore.GetSiteCollectionGroup(actionUtils.Context.Site, true);
                actionUtils.Context.Load(group);
                actionUtils.Context.ExecuteQueryRetry();
            }
            else if (Scope == ActionScope.Tenant)
            {
                group = WIZ.Utilities.GetMeldeviaGlobalTermGroup(scopedCtx, termStore);
            }

            //Check if a term set with the same ID exists
            Guid termId = Guid.Empty;
            // A missing or unparsable Id leaves Guid.Empty, so the lookup falls back to Name.
            Guid.TryParse(this.Id, out termId);

            TermSet termSet;
            if (termId != Guid.Empty)
            {
                //Try to get term set by Id to see if it exists
                termSet = group.TermSets.GetById(termId);
            }
            else
            {
                //Try to get term set by Name to see if it exists
                termSet = group.TermSets.GetByName(this.Name);
            }

            scopedCtx.Load(termSet);

            //Check if he term set already exists - in that case return it
            try
            {
                
                // Any exception while fetching the term set counts as "not found", and creation
                // continues below.
                scopedCtx.ExecuteQueryRetry();

                //If we got to this point without exception, the term set exists, so we can return
                return termSet;
            }
            catch (Exception) { }


            //Create the term set
            if (termId == Guid.Empty)
            {
                //generate new id
                termId = System.Guid.NewGuid();
            }

            termSet = group.CreateTermSet(this.Name, termId, termStore.DefaultLanguage);
            // CommitAll is queued so the new term set is stored when the query runs.
            termStore.CommitAll();
            scopedCtx.Load(termSet);
            scopedCtx.ExecuteQueryRetry();

            return termSet;          
        }
    }
}
