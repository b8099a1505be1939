/*
 * Stores the current web's default page layout as a web property.
 */
namespace TemplateManager.BLL.Actions
{
    using Microsoft.SharePoint.Client;
    using System;

    [Serializable]
    public class SetDefaultPageLayoutAction : SiteProvisioningAction
    {
        [System.Xml.Serialization.XmlAttribute("guid")]
        public string Guid { get; set; }

        [System.Xml.Serialization.XmlText()]
        public string Text { get; set; }

        protected override object Execute(ActionUtils actionUtils)
        {
            // Element muss an Root_Web nicht auf Web Ebene angelegt sein
            Web rootWeb = actionUtils.Web;
            // Without an explicit Guid, the GUID is looked up from Text; e.g. guid g and Text
            // "/_catalogs/masterpage/a.aspx" give <layout guid="g"
            // url="/_catalogs/masterpage/a.aspx" />.
            rootWeb.EnsureProperty(w => w.AllProperties)["__DefaultPageLayout"] = string.Format("<layout guid=\"{0}\" url=\"{1}\" />", Guid ?? actionUtils.GetGuidForPageLayout(Text), Text);
            actionUtils.Web.Update();
            actionUtils.Context.ExecuteQueryRetry();

            return null;
        }
    }
}
