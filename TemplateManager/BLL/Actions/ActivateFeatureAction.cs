/*
 * Activates one feature on the current web or on its site collection, and skips the request when a
 * feature with the same definition ID is already listed. Execute checks the scope, then loads the
 * matching Features collection through the shared ActionUtils context. It queues the activation
 * and sends it in one retried round trip. Any failure is logged, then rethrown unless
 * onErrorResumeNext is set.
 */
using Microsoft.SharePoint.Client;
using System;
using System.Xml.Serialization;
using System.Linq;

namespace TemplateManager.BLL.Actions
{
    [Serializable]
    public class ActivateFeatureAction : SiteProvisioningAction
    {
        [XmlAttribute("scope")]
        public ActionScope Scope { get; set; }

        [XmlAttribute("definitionScope")]
        public FeatureDefinitionScope DefinitionScope { get; set; } = FeatureDefinitionScope.Farm;

        [XmlAttribute("featureId")]
        public Guid FeatureId { get; set; }

        /// <summary>
        /// When true, any exception raised while checking or activating the feature is logged and
        /// swallowed, and Execute still returns null.
        /// </summary>
        [XmlAttribute("onErrorResumeNext")]
        public bool onErrorResumeNext { get; set; }


        protected override object Execute(ActionUtils actionUtils)
        {

            // This check sits outside the try block, so an unsupported scope throws even when
            // onErrorResumeNext is true.
            if (this.Scope != ActionScope.Web && this.Scope != ActionScope.Site)
            {
                throw new System.ArgumentException();
            }

            try
            {

                if (this.Scope == ActionScope.Web)
                {

                    actionUtils.Web.EnsureProperties(w => w.Features);
                    // Only features whose DefinitionId was loaded take part in the match; a
                    // feature that is already active leads to no request at all.
                    if (!actionUtils.Web.Features.Any(f => f.IsPropertyAvailable("DefinitionId") && f.DefinitionId == this.FeatureId))
                    {
                        actionUtils.Web.Features.Add(FeatureId, false, this.DefinitionScope);
                        actionUtils.Context.Load(actionUtils.Web, w => w.Features);
                        actionUtils.Context.ExecuteQueryRetry();
                    }
                }
                else if (this.Scope == ActionScope.Site)
                {

                    actionUtils.Context.Site.EnsureProperties(s => s.Features);
                    if (!actionUtils.Context.Site.Features.Any(f => f.IsPropertyAvailable("DefinitionId") && f.DefinitionId == this.FeatureId))
                    {
                        actionUtils.Context.Site.Features.Add(FeatureId, false, this.DefinitionScope);
                        actionUtils.Context.Load(actionUtils.Context.Site, s => s.Features);
                        actionUtils.Context.ExecuteQueryRetry();
                    }
                }
            }
            catch (Exception ex)
            {
                actionUtils.Logger.Error("Trying to activate feature '" + this.FeatureId.ToString() + "'.", ex, null);
                if (!this.onErrorResumeNext)
                    throw;
            }

            return null;
        }
    }
}
