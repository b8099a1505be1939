// Stand-in for SharePoint Online CSOM, kept in memory: the sub-webs of a web (the state's "webs" of a web).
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

        /// <summary>
        /// Makes a sub-web at the parent's url + "/" + Url, with the parent's language and the standard lists; it has
        /// its own (empty) role assignments unless it uses the parent's permissions. The request fails when the url is taken.
        /// </summary>
        public Web Add(WebCreationInformation parameters)
        {
            string url = parameters.Url.Trim('/');
            string title = parameters.Title;
            string template = parameters.WebTemplate;
            bool uniquePermissions = !parameters.UseSamePermissionsAsParentSite;
            Func<SharePointState, string> path = state => SharePointState.Combine(_parent(state)?.ServerRelativeUrl ?? "", url);
            Context.Enqueue(state =>
            {
                Require<object>(state);
                WebData parent = _parent(state);
                if (parent.Webs.Any(w => string.Equals(w.ServerRelativeUrl, path(state), StringComparison.OrdinalIgnoreCase)))
                {
                    throw new ServerException("The Web site address \"" + path(state) + "\" is already in use.", "Microsoft.SharePoint.SPException");
                }
                parent.Webs.Add(new WebData
                {
                    Id = Guid.NewGuid(),
                    Title = title,
                    Language = parent.Language,
                    TimeZoneId = parent.TimeZoneId,
                    Template = template,
                    ServerRelativeUrl = path(state),
                    Lists = ListCollection.StandardLists(),
                    HasUniqueRoleAssignments = uniquePermissions
                });
                state.Changed = true;
            });
            return new Web(Context, state => _parent(state)?.Webs.Find(w => string.Equals(w.ServerRelativeUrl, path(state), StringComparison.OrdinalIgnoreCase)));
        }
    }
}
