/*
 * Deactivates a feature, found by its definition id, in the current web or in the site collection,
 * and does nothing when the feature is not active there. Execute loads the scoped feature
 * collection and then calls DeactivateFeature, which reads the collection from the same scope and
 * returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using TemplateManager.BLL.Actions;
using Microsoft.SharePoint.Client;

namespace TemplateManager.BLL.Actions
{
    [Serializable]
    public class DeactivateFeatureAction : SiteProvisioningAction
    {
        /// <summary>
        /// The scope at which to deactivate the feature: site or web
        /// </summary>
        [XmlAttribute("scope")]
        public ActionScope Scope { get; set; }
        [XmlAttribute("featureId")]
        public Guid FeatureId { get; set; }

        protected override object Execute(ActionUtils actionUtils)
        {
            //Check the scope
            if (Scope != ActionScope.Web && Scope != ActionScope.Site)
            {
                throw new ArgumentException();
            }

            //Get web instance according scope
            if (Scope == ActionScope.Web)
            {
                actionUtils.Web.EnsureProperties(w => w.Features);
                // At web scope, any failure on the first attempt reloads the web's features
                // explicitly and tries once more, and a second failure propagates; site scope has
                // no retry.
                try
                {
                    this.DeactivateFeature(actionUtils);
                }
                catch (Exception)
                {
                    actionUtils.Context.Load(actionUtils.Web, w => w.Features);
                    actionUtils.Context.ExecuteQueryRetry();

                    this.DeactivateFeature(actionUtils);
                }
            }
            else
            {
                actionUtils.Context.Site.EnsureProperties(s => s.Features);
                this.DeactivateFeature(actionUtils);
            }
            return null;
        }

        private void DeactivateFeature(ActionUtils actionUtils)
        {
            FeatureCollection features = Scope == ActionScope.Site ? actionUtils.Context.Site.Features : actionUtils.Web.Features;
            // Only the already loaded collection is checked, so an inactive feature causes no
            // further request.
            if (features.Any(f => f.DefinitionId == this.FeatureId))
            {
                // The false argument asks for a non-forced removal.
                features.Remove(this.FeatureId, false);
                actionUtils.Context.Web.Update();
                actionUtils.Context.Load(actionUtils.Web, w => w.Features);
                actionUtils.Context.ExecuteQueryRetry();
            }
        }
    }
}
