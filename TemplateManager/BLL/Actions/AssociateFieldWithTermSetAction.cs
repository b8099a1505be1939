/*
 * Points an existing taxonomy field at a term set in the default site collection term store.
 * Execute looks for a tenant-wide term set first, then a site collection term set, and can create
 * the site term set when neither exists. Each lookup prefers an explicit ID over TermSetName and
 * turns failures into Guid.Empty. Once a term set is found, the field is bound to the store and
 * the term set and the change is pushed out.
 */
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;
using System;
using System.Xml.Serialization;
using Briretro.BLL.Utilities;

namespace TemplateManager.BLL.Actions
{
    [Serializable]
    public class AssociateFieldWithTermSetAction : SiteProvisioningAction
    {
        [XmlAttribute("fieldScope")]
        public ActionScope FieldScope { get; set; }

        [XmlAttribute("fieldId")]
        public string FieldId { get; set; }

        [XmlAttribute("termSetName")]
        public string TermSetName { get; set; }

        [XmlAttribute("allowMultipleValues")]
        public bool AllowMultipleValues { get; set; }

        [XmlAttribute("siteTermSetId")]
        public string SiteTermSetId { get; set; }

        [XmlAttribute("tenantTermSetId")]
        public string TenantTermSetId { get; set; }

        [XmlAttribute("createIfMissing")]
        public bool CreateIfMissing { get; set; }


        protected override object Execute(ActionUtils actionUtils)
        {
            // When this toggle is active nothing is touched and null is returned, so callers must
            // accept null as a valid result.
            if (actionUtils.FeatureToggleManager.IsActive("Disable-Meldevia-TermSetAssociations"))
            {
                return null;
            }

            if (this.FieldScope != ActionScope.Web && this.FieldScope != ActionScope.Site)
            {
                throw new System.ArgumentException();
            }

            //get the termstore
            var taxoSession = TaxonomySession.GetTaxonomySession(actionUtils.Context);
            var termStore = taxoSession.GetDefaultSiteCollectionTermStore();
            // Only Id and DefaultLanguage are loaded: Id becomes the field's SspId, and
            // DefaultLanguage is used when a term set is created.
            actionUtils.Context.Load(termStore, s => s.Id, s => s.DefaultLanguage);
            actionUtils.Context.ExecuteQueryRetry();

            // Try the tenant wide term set first            
            Guid termSetId = GetTenantTermSet(actionUtils, termStore);
            // If no tenant wide term set is found, try getting the site term set
            if (termSetId == Guid.Empty)
            {
                termSetId = GetSiteTermSet(actionUtils, termStore);

                // Still did not find a tenant or site term set, attempt to create the site term set if asked
                if (termSetId == Guid.Empty && CreateIfMissing)
                {
                    // A given SiteTermSetId is reused for the new term set, so an ID that was not
                    // found becomes the ID of the created set; a malformed ID throws a
                    // FormatException here, outside any catch.
                    Guid newGuid = string.IsNullOrWhiteSpace(this.SiteTermSetId) ? Guid.NewGuid() : new Guid(this.SiteTermSetId);
                    var termGroup = termStore.GetSiteCollectionGroup(actionUtils.Context.Site, true);
                    actionUtils.Context.Load(termGroup);
                    actionUtils.Context.ExecuteQueryRetry();
                    var termSet = termGroup.CreateTermSet(TermSetName, newGuid, termStore.DefaultLanguage);
                    termStore.CommitAll();

                    actionUtils.Context.Load(termSet);
                    actionUtils.Context.ExecuteQueryRetry();
                    
                    termSetId = termSet.Id;
                }
            }

            TaxonomyField field = null;
            if (termSetId != Guid.Empty)
            {
                // Guid.Parse is not guarded, so a malformed FieldId throws; Site scope looks the
                // field up in the root web, and Web scope in the current web.
                field = this.FieldScope == ActionScope.Site
                    ? actionUtils.Context.CastTo<TaxonomyField>(actionUtils.Context.Site.RootWeb.Fields.GetById(Guid.Parse(this.FieldId)))
                    : actionUtils.Context.CastTo<TaxonomyField>(actionUtils.Web.Fields.GetById(Guid.Parse(this.FieldId)));

                actionUtils.Context.Load(field);
                actionUtils.Context.ExecuteQueryRetry();

                field.SspId = termStore.Id;
                field.AllowMultipleValues = this.AllowMultipleValues;
                field.TermSetId = termSetId;
                // Passing true pushes the updated settings down to list columns based on this
                // field.
                field.UpdateAndPushChanges(true);
                actionUtils.Context.ExecuteQueryRetry();
            }

            return field;
        }

        /// <summary>
        /// Returns the tenant term set's ID, or Guid.Empty on any failure; when TenantTermSetId is
        /// given it is the only lookup tried, and the name search runs only without it.
        /// </summary>
        private Guid GetTenantTermSet(ActionUtils actionUtils, TermStore store)
        {
            Guid termSetId = Guid.Empty;

            try
            {
                // If an id is passed, we will attempt to find that term set first
                if (!string.IsNullOrWhiteSpace(this.TenantTermSetId))
                {
                    termSetId = GetTermSetById(actionUtils, store, this.TenantTermSetId)?.Id ?? Guid.Empty;
                }
                // No ID was provided, so search for the term set by name
                else if (!string.IsNullOrWhiteSpace(TermSetName))
                {
                    // The name search is limited to the group returned by this utility; a null
                    // group leaves the result empty.
                    var meldeviaGroup = Briretro.BLL.Utilities.Utilities.GetMeldeviaGlobalTermGroup(actionUtils.Context, store);
                    if (meldeviaGroup != null)
                    {
                        var termSet = meldeviaGroup.TermSets.GetByName(this.TermSetName);
                        actionUtils.Context.Load(termSet);
                        actionUtils.Context.ExecuteQueryRetry();                        
                        if (termSet != null)
                        {
                            // ServerObjectIsNull, set by the load, marks a term set the server did
                            // not return, so the ID is taken only for a set that exists.
                            if (!termSet.ServerObjectIsNull.Value)
                            {
                                termSetId = termSet.Id;
                            }
                        }
                    }
                }
            } catch (Exception) { /* Do nothing and return an empty Guid */ }

            return termSetId;
        }

        /// <summary>
        /// Uses the same order as the tenant lookup but searches the site collection group; the ID
        /// path relies on the catch in GetTermSetById, while the name path catches failures of the
        /// group and term set queries.
        /// </summary>
        private Guid GetSiteTermSet(ActionUtils actionUtils, TermStore store)
        {
            Guid termSetId = Guid.Empty;

            // We will prefer a check by ID over a check by name
            if (!string.IsNullOrWhiteSpace(this.SiteTermSetId))
            {
                termSetId = GetTermSetById(actionUtils, store, this.SiteTermSetId)?.Id ?? Guid.Empty;
            }
            // No ID was provided, so search for the term set by name
            else if (!string.IsNullOrWhiteSpace(TermSetName))
            {
                try
                {
                    // With true as the second argument, this lookup can create the site collection
                    // group as a side effect.
                    var group = store.GetSiteCollectionGroup(actionUtils.Context.Site, true);
                    actionUtils.Context.Load(group);
                    actionUtils.Context.ExecuteQueryRetry();

                    var termSet = group.TermSets.GetByName(this.TermSetName);
                    actionUtils.Context.Load(termSet);
                    actionUtils.Context.ExecuteQueryRetry();                    
                    if (termSet != null)
                    {
                        if (!termSet.ServerObjectIsNull.Value)
                        {
                            termSetId = termSet.Id;
                        }
                    }
                } catch (Exception) { /* Do nothing and return an empty Guid */ }
            }
            return termSetId;
        }

        /// <summary>
        /// Returns the term set only when the server reports an object for the parsed ID; a
        /// malformed ID or any query failure is swallowed and gives null.
        /// </summary>
        private TermSet GetTermSetById(ActionUtils actionUtils, TermStore store, string termSetId)
        {
            TermSet termSet = null;
            try
            {
                termSet = store.GetTermSet(Guid.Parse(termSetId));
                actionUtils.Context.Load(termSet);
                actionUtils.Context.ExecuteQueryRetry();
                if (termSet != null)
                {
                    if (!termSet.ServerObjectIsNull.Value)
                    {
                        return termSet;
                    }
                }
            } catch (Exception) { /* Do nothing and return null */ }

            return null;
        }
    }
}
