/*
 * Sets which page layouts the current web offers by writing its __PageLayouts property. "any"
 * stores an empty string and "inherit" stores "__inherit"; otherwise the configured layouts are
 * written as an XML list that either replaces the stored list or is merged into it. When merging,
 * an inherited value is resolved by walking up the parent webs until one holds its own list. With
 * none of these inputs, Execute returns without saving.
 */
namespace TemplateManager.BLL.Actions
{
    using Microsoft.SharePoint.Client;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;

    [Serializable]
    public class SetPagelayoutsAction : SiteProvisioningAction
    {

        [System.Xml.Serialization.XmlAttribute("replace")]
        public string Replace { get; set; }

        [System.Xml.Serialization.XmlText()]
        public string Text { get; set; }

        [System.Xml.Serialization.XmlElement("Pagelayout")]
        public Pagelayout[] Pagelayouts { get; set; }

        [Serializable]
        public class Pagelayout
        {
            [System.Xml.Serialization.XmlAttribute("guid")]
            public string Guid { get; set; }

            [System.Xml.Serialization.XmlText()]
            public string Text { get; set; }
        }

        /// <summary>
        /// Follows "__inherit" up the parent chain: web C holding "__inherit", under B holding
        /// "__inherit", under A holding XML, returns A's XML. It returns the current value when
        /// there is no parent or the value is anything else, and a missing key gives "".
        /// </summary>
        protected string getNotInheritedParentPageLayouts(ClientContext context, Guid webid)
        {
            Web web = context.Site.OpenWebById(webid);
            web.EnsureProperties(w => w.AllProperties, w => w.ParentWeb);

            WebInformation parentWeb = web.ParentWeb.ServerObjectIsNull != true ? web.ParentWeb : null;
            Guid parentWebid = parentWeb?.Id ?? Guid.Empty;
            var pagelayouts = web.AllProperties.FieldValues.ContainsKey("__PageLayouts") ? web.AllProperties["__PageLayouts"].ToString() : "";
            if (parentWebid != Guid.Empty && !string.IsNullOrEmpty(pagelayouts) && pagelayouts.ToString() == "__inherit")
            {
                return getNotInheritedParentPageLayouts(context, parentWebid);
            }
            else
            {
                return pagelayouts;
            }
        }

        protected override object Execute(ActionUtils actionUtils)
        {
            bool replace = this.GetTranslatedBool(actionUtils, this.Replace);

            // Element muss an Root_Web nicht auf Web Ebene angelegt sein
            actionUtils.Web.EnsureProperties(w => w.AllProperties, w => w.ParentWeb);

            // ServerObjectIsNull marks a web with no parent; parentWebid then stays Guid.Empty,
            // which blocks inheritance resolution below.
            WebInformation parentWeb = actionUtils.Web.ParentWeb.ServerObjectIsNull != true ? actionUtils.Web.ParentWeb : null;
            Guid parentWebid = parentWeb?.Id ?? Guid.Empty;
            if (this.Text == "any")
            {
                actionUtils.Web.AllProperties["__PageLayouts"] = "";
            }
            else if (this.Text == "inherit")
            {
                actionUtils.Web.AllProperties["__PageLayouts"] = "__inherit";
            }
            else if (this.Pagelayouts?.Any() == true)
            {
                if (replace)
                {
                    // Each layout uses its own Guid or, when that is absent, one looked up from
                    // its URL text.
                    XDocument inputXml = new XDocument(
                        new XElement("pagelayouts", this.Pagelayouts.ToList().Select(pl =>
                            new XElement("layout", new XAttribute("guid", pl.Guid ?? actionUtils.GetGuidForPageLayout(pl.Text)), new XAttribute("url", pl.Text))
                        ))
                    );

                    actionUtils.Web.AllProperties["__PageLayouts"] = inputXml.ToString();
                }
                else
                {
                    if (actionUtils.Web.AllProperties.FieldValues.ContainsKey("__PageLayouts"))
                    {
                        string oldPageLayoutsString = actionUtils.Web.AllProperties["__PageLayouts"].ToString();
                        // Merging needs a non-empty stored value and, when that value is
                        // "__inherit", a parent to resolve it from; otherwise nothing is written,
                        // although Update still runs.
                        if (!string.IsNullOrEmpty(oldPageLayoutsString) && (parentWebid != Guid.Empty || oldPageLayoutsString != "__inherit"))
                        {
                            string oldPageLayoutsStringParentWeb = oldPageLayoutsString == "__inherit" ? getNotInheritedParentPageLayouts(actionUtils.Context, parentWebid) : oldPageLayoutsString;
                            if (!string.IsNullOrEmpty(oldPageLayoutsStringParentWeb))
                            {
                                XDocument existing = XDocument.Parse(oldPageLayoutsStringParentWeb);
                                XDocument inputXml = new XDocument(
                                    new XElement("pagelayouts", this.Pagelayouts.ToList().Select(pl =>
                                        new XElement("layout", new XAttribute("guid", pl.Guid ?? actionUtils.GetGuidForPageLayout(pl.Text)), new XAttribute("url", pl.Text))
                                    ))
                                );
                                // Union keeps stored entries first and drops new ones whose guid
                                // matches; stored g1, g2 plus new g2, g3 give g1, the stored g2,
                                // and g3.
                                XDocument result = new XDocument(new XElement("pagelayouts", existing.Descendants("layout").Union(inputXml.Descendants("layout"), new PagelayoutComparer()).ToArray()));
                                actionUtils.Web.AllProperties["__PageLayouts"] = result.ToString();
                            }
                        }
                    }
                }
            }
            else
            {
                // With no text keyword and no layouts, the method returns before Update, so
                // nothing is saved.
                return null;
            }

            actionUtils.Web.Update();
            actionUtils.Context.ExecuteQueryRetry();

            return null;
        }

        /// <summary>
        /// Treats layout elements as equal when their guid attributes match. Every element with the
        /// same name gets the same hash, so Union falls back to Equals for each pair.
        /// </summary>
        private class PagelayoutComparer : IEqualityComparer<XElement>
        {
            public bool Equals(XElement x, XElement y)
            {
                return x.Attribute("guid").Value == y.Attribute("guid").Value;
            }

            public int GetHashCode(XElement obj)
            {
                return obj.Name.GetHashCode();
            }
        }
    }
}
