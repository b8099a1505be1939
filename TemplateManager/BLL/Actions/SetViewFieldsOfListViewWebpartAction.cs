/*
 * Replaces the visible fields of a list view web part on a page. Execute finds the page and its
 * web part definition, then opens the view of the named list whose ID equals the web part's ID.
 * When at least one field name is given, it clears the view's fields, adds the given ones in
 * order, optionally hides the toolbar and saves the view.
 */
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.WebParts;
using System;
using System.Linq;
using System.Xml.Serialization;

namespace TemplateManager.BLL.Actions
{
    [Serializable]
    public partial class SetViewFieldsOfListViewWebpartAction : SiteProvisioningAction
    {
        [XmlAttribute("src")]
        public string Src { get; set; }

        [XmlAttribute("webpartTitle")]
        public string WebpartTitle { get; set; }

        [XmlAttribute("fieldNamesToShow")]
        public string FieldNamesToShow { get; set; }

        [XmlAttribute("listTitle")]
        public string ListTitle { get; set; }

        [XmlAttribute("showToolbar")]
        public bool ShowToolbar { get; set; }

        /// <summary>
        /// Field names may be separated by commas or semicolons. For example, "Title;
        /// Created,,Author" yields Title, Created and Author once empty entries are dropped and
        /// each name is trimmed.
        /// </summary>
        private readonly char[] seperator = { ',', ';'};

        [XmlArray("Properties")]
        [XmlArrayItem("Property")]
        public DeployFileAction.PropertyValue[] Properties { get; set; }

        protected override object Execute(ActionUtils actionUtils)
        {
            var scopedWeb = GetScopedWeb(actionUtils);
            var file = GetFile(actionUtils, scopedWeb, Src);
            var webPartDefinition = GetWebpartDefinition(actionUtils, file);
            // Without a matching web part definition the action does nothing and returns null.
            if (webPartDefinition != null)
            {
                // Retrieve the to be set field names from the action-config
                var fieldsToShow = FieldNamesToShow.Split(seperator, StringSplitOptions.RemoveEmptyEntries);

                actionUtils.Context.Load(webPartDefinition, w => w.Id);
                actionUtils.Context.Load(webPartDefinition.WebPart, w => w.Properties);
                actionUtils.Context.Load(scopedWeb, w => w.ServerRelativeUrl);
                actionUtils.Context.ExecuteQueryRetry();

                var currentListTitle = actionUtils.ReplaceVariables(ListTitle);
                // The id of the view has to be the id of the webpart (WebPartDefinition)
                var list = scopedWeb.Lists.GetByTitle(currentListTitle);
                var view = list.Views.GetById(webPartDefinition.Id);
                actionUtils.Context.Load(view, v => v.ViewFields, v => v.Toolbar);
                actionUtils.Context.ExecuteQueryRetry();

                // An empty field list leaves the view untouched, including its toolbar.
                if (fieldsToShow.Length > 0)
                {
                    // Remove the old field names
                    if (view.ViewFields.Count > 0)
                    {
                        view.ViewFields.RemoveAll();
                    }

                    // Add new field names
                    foreach (var fieldName in fieldsToShow)
                    {
                        view.ViewFields.Add(fieldName.Trim());
                    }

                    if (!ShowToolbar)
                    {
                        // With ShowToolbar true, the existing toolbar setting is kept rather than
                        // reset.
                        view.Toolbar = "None";
                    }

                    view.Update();
                    actionUtils.Context.ExecuteQueryRetry();
                }
            }
            return null;
        }
    }
}
