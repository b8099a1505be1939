// Stand-in for SharePoint Online CSOM, kept in memory: content types of a web (site content types) and of a list (copies
// of site content types), and their field links. FieldLinks.Add and a field link's Required/Hidden take effect at
// ExecuteQuery; ContentType.Update(true) passes the field links on to the content types that inherit from it.
using System;
using System.Collections.Generic;
using System.Linq;
using Stubs.SharePoint;

namespace Microsoft.SharePoint.Client
{
    public class ContentType : ClientObject
    {
        private FieldLinkCollection _fieldLinks;

        internal ContentType(ClientRuntimeContext context, Func<SharePointState, object> resolve) : base(context, resolve)
        {
        }

        public ContentTypeId Id
        {
            get { return new ContentTypeId(StringId); }
        }

        public string StringId
        {
            get { return Get((ContentTypeData c) => c.Id); }
        }

        public string Name
        {
            get { return Get((ContentTypeData c) => c.Name); }
        }

        public FieldLinkCollection FieldLinks
        {
            get { return _fieldLinks ?? (_fieldLinks = new FieldLinkCollection(Context, this)); }
        }

        /// <summary>
        /// Saves the content type; with updateChildren its field links (and their Required/Hidden) go to the content
        /// types of the site collection whose ids start with its id, and the fields to the lists of those.
        /// </summary>
        public void Update(bool updateChildren)
        {
            Context.Enqueue(state =>
            {
                ContentTypeData contentType = Require<ContentTypeData>(state);
                if (!updateChildren)
                {
                    return;
                }
                SiteData site = state.FindSite(Context.Url);
                foreach (WebData web in SharePointState.AllWebs(site.RootWeb))
                {
                    foreach (ContentTypeData child in web.ContentTypes.Where(c => c != contentType && c.Id.StartsWith(contentType.Id, StringComparison.OrdinalIgnoreCase)))
                    {
                        CopyLinks(contentType, child, null, null);
                    }
                    foreach (ListData list in web.Lists)
                    {
                        foreach (ContentTypeData child in list.ContentTypes.Where(c => c.Id.StartsWith(contentType.Id, StringComparison.OrdinalIgnoreCase)))
                        {
                            CopyLinks(contentType, child, list, ContentTypeCollection.AvailableFields(state, web));
                        }
                    }
                }
                state.Changed = true;
            });
        }

        /// <summary>Gives the child the parent's field links (adding their fields to the child's list).</summary>
        internal static void CopyLinks(ContentTypeData parent, ContentTypeData child, ListData list, List<FieldData> fields)
        {
            foreach (FieldLinkData link in parent.FieldLinks)
            {
                FieldLinkData own = child.FieldLinks.Find(l => l.Id == link.Id);
                if (own == null)
                {
                    child.FieldLinks.Add(own = new FieldLinkData { Id = link.Id, Name = link.Name });
                }
                own.Required = link.Required;
                own.Hidden = link.Hidden;
                FieldData field = fields?.Find(f => f.Id == link.Id);
                if (list != null && field != null && !list.Fields.Any(f => f.Id == field.Id || string.Equals(f.InternalName, field.InternalName, StringComparison.OrdinalIgnoreCase)))
                {
                    list.Fields.Add(new FieldData { Id = field.Id, InternalName = field.InternalName, Title = field.Title, Type = field.Type, TermSetId = field.TermSetId, SspId = field.SspId });
                }
            }
        }
    }

    public class ContentTypeCollection : ClientObjectCollection<ContentType>
    {
        private readonly Func<SharePointState, List<ContentTypeData>> _contentTypes;
        private readonly Func<SharePointState, object> _owner;

        /// <param name="contentTypes">the content types, or null when their owner does not exist</param>
        /// <param name="owner">the web or list that has them</param>
        internal ContentTypeCollection(ClientRuntimeContext context, Func<SharePointState, List<ContentTypeData>> contentTypes, Func<SharePointState, object> owner)
            : base(context, contentTypes, data => new ContentType(context, ByIdIn(contentTypes, ((ContentTypeData)data).Id)))
        {
            _contentTypes = contentTypes;
            _owner = owner;
        }

        /// <summary>The content type with the id; once loaded, its ServerObjectIsNull is true when there is none.</summary>
        public ContentType GetById(string contentTypeId)
        {
            return new ContentType(Context, ByIdIn(_contentTypes, contentTypeId));
        }

        /// <summary>
        /// Makes a site content type (with the field links of the content type it inherits from, found by id). The
        /// request fails when the id or the name is taken.
        /// </summary>
        public ContentType Add(ContentTypeCreationInformation parameters)
        {
            string id = parameters.Id ?? "0x0100" + Guid.NewGuid().ToString("N").ToUpperInvariant();
            string name = parameters.Name;
            string description = parameters.Description;
            string group = parameters.Group;
            Context.Enqueue(state =>
            {
                List<ContentTypeData> contentTypes = Owner(state);
                if (contentTypes.Any(c => string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase) || string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new ServerException("A duplicate content type \"" + name + "\" was found.", "Microsoft.SharePoint.SPException");
                }
                ContentTypeData contentType = new ContentTypeData { Id = id, Name = name, Description = description, Group = group };
                WebData web = _owner(state) as WebData;
                ContentTypeData parent = web == null ? null : Available(state, web)
                    .Where(c => id.Length > c.Id.Length && id.StartsWith(c.Id, StringComparison.OrdinalIgnoreCase)).OrderByDescending(c => c.Id.Length).FirstOrDefault();
                if (parent != null)
                {
                    ContentType.CopyLinks(parent, contentType, null, null);
                }
                contentTypes.Add(contentType);
                state.Changed = true;
            });
            return new ContentType(Context, ByIdIn(_contentTypes, id));
        }

        /// <summary>
        /// Adds a copy of a site content type to a list (id: its id + "00" + a GUID), with its fields as list columns.
        /// The request fails when the list has a copy of it already.
        /// </summary>
        public ContentType AddExistingContentType(ContentType contentType)
        {
            string suffix = "00" + Guid.NewGuid().ToString("N").ToUpperInvariant();
            Context.Enqueue(state =>
            {
                List<ContentTypeData> contentTypes = Owner(state);
                ListData list = _owner(state) as ListData;
                ContentTypeData site = contentType.Require<ContentTypeData>(state);
                if (list == null)
                {
                    throw new ServerException("The stand-in adds existing content types to lists only.", "System.NotSupportedException");
                }
                if (contentTypes.Any(c => c.Id.StartsWith(site.Id + "00", StringComparison.OrdinalIgnoreCase) && c.Id.Length == site.Id.Length + 34))
                {
                    throw new ServerException("A duplicate content type \"" + site.Name + "\" was found.", "Microsoft.SharePoint.SPException");
                }
                ContentTypeData copy = new ContentTypeData { Id = site.Id + suffix, Name = site.Name, Description = site.Description, Group = site.Group };
                ContentType.CopyLinks(site, copy, list, AvailableFields(state, state.WebOfList(list)));
                contentTypes.Add(copy);
                state.Changed = true;
            });
            return new ContentType(Context, state =>
            {
                string siteId = (contentType.Resolve(state) as ContentTypeData)?.Id;
                return siteId == null ? null : _contentTypes(state)?.Find(c => string.Equals(c.Id, siteId + suffix, StringComparison.OrdinalIgnoreCase));
            });
        }

        /// <summary>The content types of a web and of the webs above it (Web.AvailableContentTypes).</summary>
        internal static List<ContentTypeData> Available(SharePointState state, WebData web)
        {
            return WebAndParents(state, web).SelectMany(w => w.ContentTypes).ToList();
        }

        /// <summary>The fields of a web and of the webs above it.</summary>
        internal static List<FieldData> AvailableFields(SharePointState state, WebData web)
        {
            return WebAndParents(state, web).SelectMany(w => w.Fields).ToList();
        }

        private static IEnumerable<WebData> WebAndParents(SharePointState state, WebData web)
        {
            SiteData site = state.SiteOfWeb(web);
            for (WebData current = web; current != null; current = SharePointState.AllWebs(site.RootWeb).FirstOrDefault(w => w.Webs.Contains(current)))
            {
                yield return current;
            }
        }

        private List<ContentTypeData> Owner(SharePointState state)
        {
            List<ContentTypeData> contentTypes = _contentTypes(state);
            if (contentTypes == null)
            {
                throw new ServerException("The object does not exist.", "Microsoft.SharePoint.Client.ResourceNotFoundException");
            }
            return contentTypes;
        }

        private static Func<SharePointState, object> ByIdIn(Func<SharePointState, List<ContentTypeData>> contentTypes, string id)
        {
            return state => contentTypes(state)?.Find(c => string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class ContentTypeCreationInformation
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Group { get; set; }
    }

    public class FieldLink : ClientObject
    {
        internal FieldLink(ClientRuntimeContext context, Func<SharePointState, object> resolve) : base(context, resolve)
        {
        }

        public bool Required
        {
            get { return Get((FieldLinkData l) => l.Required); }
            set { Change(l => l.Required = value); }
        }

        public bool Hidden
        {
            get { return Get((FieldLinkData l) => l.Hidden); }
            set { Change(l => l.Hidden = value); }
        }

        private void Change(Action<FieldLinkData> change)
        {
            Context.Enqueue(state =>
            {
                change(Require<FieldLinkData>(state));
                state.Changed = true;
            });
        }
    }

    public class FieldLinkCollection : ClientObjectCollection<FieldLink>
    {
        private readonly ContentType _contentType;

        internal FieldLinkCollection(ClientRuntimeContext context, ContentType contentType)
            : base(context, state => (contentType.Resolve(state) as ContentTypeData)?.FieldLinks,
                data => new FieldLink(context, state => (contentType.Resolve(state) as ContentTypeData)?.FieldLinks.Find(l => l.Id == ((FieldLinkData)data).Id)))
        {
            _contentType = contentType;
        }

        /// <summary>Links a field to the content type; the request fails when it is linked already.</summary>
        public FieldLink Add(FieldLinkCreationInformation parameters)
        {
            Field field = parameters.Field;
            Context.Enqueue(state =>
            {
                ContentTypeData contentType = _contentType.Require<ContentTypeData>(state);
                FieldData data = field.Require<FieldData>(state);
                if (contentType.FieldLinks.Any(l => l.Id == data.Id))
                {
                    throw new ServerException("A duplicate field name \"" + data.InternalName + "\" was found.", "Microsoft.SharePoint.SPException");
                }
                contentType.FieldLinks.Add(new FieldLinkData { Id = data.Id, Name = data.InternalName });
                state.Changed = true;
            });
            return new FieldLink(Context, state =>
            {
                Guid? id = (field.Resolve(state) as FieldData)?.Id;
                return (_contentType.Resolve(state) as ContentTypeData)?.FieldLinks.Find(l => l.Id == id);
            });
        }

        public FieldLink GetById(Guid id)
        {
            return new FieldLink(Context, state => (_contentType.Resolve(state) as ContentTypeData)?.FieldLinks.Find(l => l.Id == id));
        }
    }

    public class FieldLinkCreationInformation
    {
        public Field Field { get; set; }
    }
}
