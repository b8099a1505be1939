// Stand-in for SharePoint Online CSOM, kept in memory: the data of web parts on pages and of workflow associations.
using System;
using System.Collections.Generic;

namespace Stubs.SharePoint
{
    public partial class SharePointState
    {
        /// <summary>The web whose sub-web this is (null for a root web).</summary>
        internal WebData ParentOf(WebData web)
        {
            foreach (SiteData site in Sites)
            {
                foreach (WebData parent in AllWebs(site.RootWeb))
                {
                    if (parent.Webs.Contains(web))
                    {
                        return parent;
                    }
                }
            }
            return null;
        }
    }

    public class WebPartData
    {
        public Guid Id { get; set; }
        public string ZoneId { get; set; }
        public int ZoneIndex { get; set; }
        public Dictionary<string, string> Properties { get; set; } = new Dictionary<string, string>();
    }

    public class WorkflowAssociationData
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }
}
