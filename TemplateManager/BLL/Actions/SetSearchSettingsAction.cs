/*
 * Writes the search center and result page settings into web properties. Site scope writes to the
 * root web and Web scope to the current web, using different property keys; any other scope throws
 * ArgumentException.
 */
namespace TemplateManager.BLL.Actions
{
    using Microsoft.SharePoint.Client;
    using System;

    [Serializable]
    public class SetSearchSettingsAction : SiteProvisioningAction
    {
        [System.Xml.Serialization.XmlAttribute("scope")]
        public ActionScope Scope { get; set; }

        [System.Xml.Serialization.XmlAttribute("searchCenterUrl")]
        public string SearchCenterUrl { get; set; }

        [System.Xml.Serialization.XmlAttribute("userDefinedResultPageUrl")]
        public string UserDefinedResultPageUrl { get; set; }

        protected override object Execute(ActionUtils actionUtils)
        {
            if (this.Scope != ActionScope.Web && this.Scope != ActionScope.Site)
            {
                throw new System.ArgumentException();
            }

            Web web = this.Scope == ActionScope.Site ? actionUtils.Context.Site.RootWeb : actionUtils.Web;
            web.EnsureProperties(w => w.AllProperties);

            // An empty value leaves the existing property untouched; Update runs even when both
            // values are empty.
            if (!string.IsNullOrEmpty(this.SearchCenterUrl))
            {
                web.AllProperties[this.Scope == ActionScope.Site ? "SRCH_ENH_FTR_URL_SITE" : "SRCH_ENH_FTR_URL_WEB"] = this.SearchCenterUrl;
            }

            if (!string.IsNullOrEmpty(this.UserDefinedResultPageUrl))
            {
                // The URL is trimmed and loses all trailing slashes, so " /sites/s/results.aspx/ "
                // is stored as "/sites/s/results.aspx" inside the JSON.
                web.AllProperties[this.Scope == ActionScope.Site ? "SRCH_SB_SET_SITE" : "SRCH_SB_SET_WEB"] = $"{{\"Inherit\":false,\"ResultsPageAddress\":\"{this.UserDefinedResultPageUrl.Trim().TrimEnd('/')}\",\"ShowNavigation\":false}}";
            }

            web.Update();
            actionUtils.Context.ExecuteQueryRetry();

            return null;
        }
    }
}
