// Stand-in for SharePoint Online CSOM, kept in memory: the sub-webs of a web; Add makes one with the lists SharePoint makes.
using System;
using System.Collections.Generic;
using System.Linq;
using Stubs.SharePoint;

namespace Microsoft.SharePoint.Client
{
    public class WebCollection : ClientObjectCollection<Web>
    {
        private readonly Func<SharePointState, WebData> _parent;

        internal WebCollection(ClientRuntimeContext context, Func<SharePointState, WebData> parent)
            : base(context, state => parent(state)?.Webs, data => new Web(context, state => parent(state)?.Webs.Find(w => w.Id == ((WebData)data).Id)))
        {
            _parent = parent;
        }

        /// <summary>Adds a sub-web at parent url + "/" + Url; the request fails when one is there.</summary>
        public Web Add(WebCreationInformation parameters)
        {
            Guid id = Guid.NewGuid();
            Context.Enqueue(state =>
            {
                WebData parent = _parent(state) ?? throw new ServerException("The object does not exist.", "Microsoft.SharePoint.Client.ResourceNotFoundException");
                string url = parent.ServerRelativeUrl.TrimEnd('/') + "/" + parameters.Url.Trim('/');
                if (parent.Webs.Any(w => string.Equals(w.ServerRelativeUrl, url, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new ServerException("The Web site address \"" + url + "\" is already in use.", "Microsoft.SharePoint.SPException");
                }
                WebData web = new WebData
                {
                    Id = id,
                    Title = parameters.Title,
                    Language = parameters.Language == 0 ? parent.Language : (uint)parameters.Language,
                    TimeZoneId = parent.TimeZoneId,
                    Template = parameters.WebTemplate,
                    ServerRelativeUrl = url,
                    Lists = ListCollection.StandardLists(),
                    HasUniqueRoleAssignments = !parameters.UseSamePermissionsAsParentSite
                };
                parent.Webs.Add(web);
                state.Normalize();
                state.Changed = true;
            });
            return new Web(Context, state => _parent(state)?.Webs.Find(w => w.Id == id));
        }
    }

    public class WebCreationInformation
    {
        public string Title { get; set; }
        public string Description { get; set; }
        public string Url { get; set; }
        public string WebTemplate { get; set; }
        public int Language { get; set; }
        public bool UseSamePermissionsAsParentSite { get; set; }
    }
}
