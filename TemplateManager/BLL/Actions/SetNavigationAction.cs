/*
 * Sets the global and current navigation of the current web through the publishing
 * WebNavigationSettings and stores display options in the web's property bag. Execute checks the
 * scope and works out whether the web is the site collection root. It then adjusts the choices
 * that the root web cannot use. The navigation settings update and the property bag writes are
 * queued together and committed by one retried query.
 */
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Publishing;
using Microsoft.SharePoint.Client.Publishing.Navigation;
using System;
using System.Xml.Serialization;
using Microsoft.SharePoint.Client.Taxonomy;

namespace TemplateManager.BLL.Actions
{
    [Serializable]
    public class SetNavigationAction : SiteProvisioningAction
    {
        [XmlAttribute("scope")]
        public ActionScope Scope { get; set; }
        [XmlAttribute("GlobalNavigationSource")]
        public string GlobalNavigationSource { get; set; }

        /// <summary>
        /// Encodes which items global navigation shows: 1 for subsites, 2 for pages, 3 for both, 0
        /// for neither; with both defaults true the value is "3".
        /// </summary>
        private string GlobalNavigationIncludeTypes
        {
            get
            {
                if (GlobalNavigationShowSubsites && GlobalNavigationShowPages)
                {
                    return "3";
                }
                if (GlobalNavigationShowSubsites)
                {
                    return "1";
                }
                if (GlobalNavigationShowPages)
                {
                    return "2";
                }
                return "0";
            }
        }

        [XmlAttribute("GlobalNavigationShowSubsites")]
        public bool GlobalNavigationShowSubsites { get; set; } = true;

        [XmlAttribute("GlobalNavigationShowPages")]
        public bool GlobalNavigationShowPages { get; set; } = true;

        [XmlAttribute("CurrentNavigationSource")]
        public string CurrentNavigationSource { get; set; }

        /// <summary>
        /// Uses the same encoding as GlobalNavigationIncludeTypes, driven by the CurrentNavigation
        /// flags.
        /// </summary>
        private string CurrentNavigationIncludeTypes
        {
            get
            {
                if (CurrentNavigationShowSubsites && CurrentNavigationShowPages)
                {
                    return "3";
                }
                if (CurrentNavigationShowSubsites)
                {
                    return "1";
                }
                if (CurrentNavigationShowPages)
                {
                    return "2";
                }
                return "0";
            }
        }

        [XmlAttribute("CurrentNavigationShowSubsites")]
        public bool CurrentNavigationShowSubsites { get; set; } = true;

        [XmlAttribute("CurrentNavigationShowPages")]
        public bool CurrentNavigationShowPages { get; set; } = true;

        [XmlAttribute("InheritCurrentNavigation")]
        public bool InheritCurrentNavigation { get; set; }

        [XmlAttribute("ShowSiblings")]
        public bool ShowSiblings { get; set; }

        /// <summary>
        /// Provides the Order By options for the options:
        /// 0 = Automatic
        ///	1 = Manual
        ///	2 = By title
        ///	3 = By created date
        /// </summary>
        [XmlAttribute("OrderingMethod")]
        public int OrderingMethod { get; set; } = 2;


        protected override object Execute(ActionUtils actionUtils)
        {
            if (this.Scope != ActionScope.Web)
            {
                throw new System.ArgumentException();
            }

            // Initialize the TaxonomySession
            var session = TaxonomySession.GetTaxonomySession(actionUtils.Context);
            // The loaded session is passed to navigationSettings.Update at the end.
            actionUtils.Context.Load(session);
            actionUtils.Context.ExecuteQueryRetry();

            // Determine whether the site is a root site or a sub site
            actionUtils.Context.Load(actionUtils.Web, w => w.Id);
            actionUtils.Context.Load(actionUtils.Context.Site.RootWeb, w => w.Id);
            actionUtils.Context.ExecuteQueryRetry();
            // Compares the IDs loaded in the round trip just above; both loads must run before
            // this comparison.
            Boolean isRootWeb = (actionUtils.Context.Site.RootWeb.Id == actionUtils.Web.Id);

            var publishingWeb = PublishingWeb.GetPublishingWeb(actionUtils.Context, actionUtils.Web);
            var navigationSettings = new WebNavigationSettings(actionUtils.Context, actionUtils.Web);

            // Parse the navigation source into the enumeration
            StandardNavigationSource source;

            // Attach the properties from the configuration to the enumeration
            if (Enum.TryParse<StandardNavigationSource>(this.GlobalNavigationSource, out source))
            {
                // Term store management does not apply to the root web, the source is instead set to the structural navigation
                if ((source == StandardNavigationSource.TaxonomyProvider) && isRootWeb) source = StandardNavigationSource.PortalProvider;

                // Attach the navigation source
                navigationSettings.GlobalNavigation.Source = source;
            }

            // As for the global source, TryParse is case-sensitive here: the text must match a
            // StandardNavigationSource member name exactly, and a null or unrecognized value
            // leaves the current setting as it is; unlike the global source, TaxonomyProvider is
            // kept even on the root web.
            StandardNavigationSource source1;
            if (Enum.TryParse<StandardNavigationSource>(this.CurrentNavigationSource, out source1))
            {
                navigationSettings.CurrentNavigation.Source = source1;
            }

            // On the root web the property is overwritten on this instance, so it stays false for
            // any later use of the same object.
            if (isRootWeb)
            {
                // The root web does not support the dynamically created navigation based upon the navigation term set
                InheritCurrentNavigation = false;
            }

            // Configure Properties to store the type of display
            actionUtils.Web.AllProperties["__NavigationOrderingMethod"] = this.OrderingMethod.ToString();
            // Boolean options are stored as "True" or "False" from bool.ToString, while the
            // ordering method above is stored as its number, "2" by default.
            actionUtils.Web.AllProperties["__NavigationShowSiblings"] = this.ShowSiblings.ToString();
            actionUtils.Web.AllProperties["__InheritCurrentNavigation"] = this.InheritCurrentNavigation.ToString();
            // These codes come from the private properties; for example,
            // GlobalNavigationShowSubsites true with GlobalNavigationShowPages false stores "1".
            actionUtils.Web.AllProperties["__GlobalNavigationIncludeTypes"] = GlobalNavigationIncludeTypes;
            actionUtils.Web.AllProperties["__CurrentNavigationIncludeTypes"] = CurrentNavigationIncludeTypes;


            // Update the settings with Publishing
            navigationSettings.Update(session);
            // Web.Update queues the property bag changes; the settings update and this call are
            // both committed by the single ExecuteQueryRetry that follows.
            actionUtils.Web.Update();
            actionUtils.Context.ExecuteQueryRetry();

            // Always null; callers get no object back from this action.
            return null;
        }
    }
}
