// Stand-in for SharePoint Online CSOM: what a new sub-web is made with (WebCollection.Add).
namespace Microsoft.SharePoint.Client
{
    public class WebCreationInformation
    {
        public string Title { get; set; }
        public string Description { get; set; }
        /// <summary>The new web's url relative to its parent.</summary>
        public string Url { get; set; }
        public bool UseSamePermissionsAsParentSite { get; set; }
        /// <summary>The web template, e.g. "STS#0".</summary>
        public string WebTemplate { get; set; }
    }
}
