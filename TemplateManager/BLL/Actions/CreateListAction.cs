using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using TemplateManager.BLL.Actions;
using Microsoft.SharePoint.Client;
using static TemplateManager.BLL.Actions.DeployFileAction;

namespace TemplateManager.BLL.Actions
{
    /// <summary>
    /// Returns the list found by its resolved title, or creates one.
    /// </summary>
    [Serializable]
    public class CreateListAction : SiteProvisioningAction
    {
        /// <summary>
        /// The scope at which to provision the list: site or web
        /// </summary>
        [XmlAttribute("scope")]
        public ActionScope Scope { get; set; }

        /// <summary>
        /// Indicates whether the list is hidden in the UI.
        /// </summary>
        [XmlAttribute("hidden")]
        public bool Hidden { get; set; }

        /// <summary>
        /// Gets or sets the site-relative URL of the List.
        /// </summary>
        [XmlAttribute("url")]
        public string Url { get; set; }

        /// <summary>
        /// Gets or sets the display name of the List.
        /// </summary>
        [XmlAttribute("title")]
        public string Title { get; set; }

        /// <summary>
        /// Indicates whether the list supports content types.
        /// </summary>
        [XmlAttribute("contentTypesEnabled")]
        public bool ContentTypesEnabled { get; set; }

        /// <summary>
        /// Gets or sets the template type value that identifies the schema 
        /// of the new List. 
        /// </summary>
        [XmlAttribute("type")]
        public int Type { get; set; }


        [XmlArray("Properties")]
        [XmlArrayItem("Property")]
        public PropertyValue[] Properties { get; set; }


        protected override object Execute(ActionUtils actionUtils)
        {
            if (Scope != ActionScope.Site && Scope != ActionScope.Web)
            {
                throw new ArgumentException("Scope can be 'Web' or 'Site'");
            }

            var w = GetScopedWeb(actionUtils);
            // The title is variable-replaced first, but a "Title" property with a translation
            // overrides it.
            var title = actionUtils.ReplaceVariables(this.Title);
            if(this.Properties != null && this.Properties.Any())
            {
                // When several properties share a name, the last one with a translation wins.
                foreach (var prop in this.Properties)
                {
                    if(prop.Name == "Title")
                    {
                        if (prop.Translation != null)
                        {
                            title = actionUtils.SetValueForCultureStrategy.GetTranslationValue(w, prop.Translation);
                        }
                    }

                    if (prop.Name == "Url")
                    {
                        if (prop.Translation != null)
                        {
                            // The translated Url is written back to this action's Url property, so
                            // the creation step below uses it.
                            this.Url = actionUtils.SetValueForCultureStrategy.GetTranslationValue(w, prop.Translation);
                        }
                    }
                }
            }

            // The lookup is by the final title, so a translated title finds or creates a list
            // under that title. Any failure of the query counts as "list missing".
            var l = w.Lists.GetByTitle(title);
            try
            {
                actionUtils.Context.Load(l);
                actionUtils.Context.ExecuteQueryRetry();
                return l;
            }
            catch (Exception) { }

            Microsoft.SharePoint.Client.ListTemplateType templateType = Microsoft.SharePoint.Client.ListTemplateType.GenericList;
            // A Type of zero or below falls back to GenericList. Any positive value is cast
            // without range checking.
            if (this.Type > 0)
            {
                templateType = (Microsoft.SharePoint.Client.ListTemplateType)this.Type;
            }
            var lci = new ListCreationInformation()
            {
                Title = title,
                TemplateType = (int)templateType
            };

            // The Url is set only when it is non-blank. Otherwise the creation information carries
            // just the title and template.
            if (!string.IsNullOrWhiteSpace(this.Url))
            {
                lci.Url = this.Url;
            }

            var nl = w.Lists.Add(lci);

            nl.ContentTypesEnabled = this.ContentTypesEnabled;
            nl.Hidden = this.Hidden;
            nl.Update();
            // One query sends both the list creation and the ContentTypesEnabled/Hidden update.
            actionUtils.Context.ExecuteQueryRetry();

            return nl;
        }
    }
}
