/*
 * Adds an existing content type to a list and can make it the list's default. Execute accepts Web
 * or List scope, but only List scope does any work; Web scope returns without changes. For a list
 * it resolves variables in the ID and URL, loads the list's content types, and stops if a matching
 * one is already attached. Otherwise it looks the type up among the web's available content types
 * and attaches it. Making it the default reloads the list and rewrites the root folder's content
 * type order with the new type first.
 */
namespace TemplateManager.BLL.Actions
{
    using Microsoft.SharePoint.Client;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;

    [Serializable]
    public class AddContentTypeAction : SiteProvisioningAction
    {
        [System.Xml.Serialization.XmlAttribute("scope")]
        public ActionScope Scope { get; set; }

        [System.Xml.Serialization.XmlAttribute("listUrl")]
        public string ListUrl { get; set; }

        [System.Xml.Serialization.XmlAttribute("contentTypeId")]
        public string ContentTypeId { get; set; }

        [System.Xml.Serialization.XmlAttribute("setAsDefault")]
        public bool SetAsDefault{ get; set; }

        protected override object Execute(ActionUtils actionUtils)
        {
            // Any other scope throws ArgumentException before anything is read or changed.
            if (this.Scope != ActionScope.Web && this.Scope != ActionScope.List)
            {
                throw new System.ArgumentException();
            }

            var contentTypeId = actionUtils.ReplaceVariables(this.ContentTypeId);
            if (this.Scope == ActionScope.List)
            {
                // Variables are resolved first, then any doubled slash is collapsed, e.g.
                // "/sites/a//Lists/Tasks" becomes "/sites/a/Lists/Tasks".
                List list = actionUtils.Web.GetList(actionUtils.ReplaceVariables(this.ListUrl).Replace("//","/"));
                actionUtils.Context.Load(list, l => l.ContentTypes);
                actionUtils.Context.ExecuteQueryRetry();

                // guard against calling AddExistingContentType more than once
                if (list.ContentTypes.Any(c => c.Id.StringValue.StartsWith(contentTypeId, StringComparison.InvariantCultureIgnoreCase)))
                {
                    // The check matches by prefix and ignores case, so any attached content type
                    // whose ID starts with the requested ID counts as already present, and nothing
                    // is added.
                    return null;
                }

                ContentType ct = actionUtils.Web.AvailableContentTypes.GetById(contentTypeId);
                actionUtils.Context.Load(ct, c => c.Name);
                
                actionUtils.Context.ExecuteQueryRetry();

                // The attach is sent in its own query, so it stays in place even if the
                // default-order step below fails.
                list.ContentTypes.AddExistingContentType(ct);
                actionUtils.Context.ExecuteQueryRetry();

                if (this.SetAsDefault)
                {
                    // Any failure while reordering is swallowed, so the content type stays
                    // attached even when making it the default fails.
                    try
                    {
                        // The list is fetched again so that the loaded content type collection
                        // includes the type that was just attached.
                        List listSet = actionUtils.Web.GetList(actionUtils.ReplaceVariables(this.ListUrl).Replace("//","/"));
                        actionUtils.Context.Load(listSet, l => l.ContentTypes);
                        actionUtils.Context.ExecuteQueryRetry();

                        IList<ContentTypeId> order = new List<ContentTypeId>();
                        // Content types whose StringId begins with this prefix are left out of the
                        // new order entirely.
                        string parentCts = "0x0120";
                        foreach (ContentType parentCt in listSet.ContentTypes)
                        {
                            if (!parentCt.StringId.StartsWith(parentCts))
                            {
                                if (parentCt.Id.StringValue.StartsWith(contentTypeId))
                                {
                                    // A match goes to index 0 and so becomes the first, default
                                    // entry; e.g. list types A and B plus the new N give the order
                                    // N, A, B.
                                    order.Insert(0, parentCt.Id);
                                }
                                else
                                {
                                    order.Add(parentCt.Id);
                                }
                            }
                        }

                        listSet.RootFolder.UniqueContentTypeOrder = order;
                        listSet.RootFolder.Update();
                        listSet.Update();
                        actionUtils.Context.ExecuteQueryRetry();
                    }
                    catch(Exception)
                    {
                    }
                }
            }

            return null;
        }
    }
}
