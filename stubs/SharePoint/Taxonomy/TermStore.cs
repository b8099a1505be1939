// Stand-in for SharePoint Online CSOM (taxonomy), kept in memory: the term store, its groups and lookups by id.
using System;
using System.Linq;
using Stubs.SharePoint;

namespace Microsoft.SharePoint.Client.Taxonomy
{
    public class TermStore : ClientObject
    {
        private TermGroupCollection _groups;

        internal TermStore(ClientRuntimeContext context, Func<SharePointState, object> resolve) : base(context, resolve)
        {
        }

        public Guid Id
        {
            get { return Get((TermStoreData s) => s.Id); }
        }

        public string Name
        {
            get { return Get((TermStoreData s) => s.Name); }
        }

        public int DefaultLanguage
        {
            get { return Get((TermStoreData s) => s.DefaultLanguage); }
        }

        public TermGroupCollection Groups
        {
            get { return _groups ?? (_groups = new TermGroupCollection(Context, state => (Resolve(state) as TermStoreData)?.Groups)); }
        }

        /// <summary>The site collection's own group, created by the request when missing and createIfMissing is set.</summary>
        public TermGroup GetSiteCollectionGroup(Site currentSite, bool createIfMissing)
        {
            TermGroup group = new TermGroup(Context, state =>
            {
                SiteData site = currentSite.Resolve(state) as SiteData;
                return site == null ? null : (Resolve(state) as TermStoreData)?.Groups.Find(g => g.SiteCollectionId == site.Id);
            });
            if (createIfMissing)
            {
                Context.Enqueue(state =>
                {
                    TermStoreData store = Require<TermStoreData>(state);
                    SiteData site = currentSite.Require<SiteData>(state);
                    if (group.Resolve(state) == null)
                    {
                        Uri url = new Uri(site.Url);
                        store.Groups.Add(new TermGroupData
                        {
                            Id = Guid.NewGuid(),
                            Name = "Site Collection - " + url.Host + url.AbsolutePath.TrimEnd('/').Replace('/', '-'),
                            SiteCollectionId = site.Id
                        });
                        state.Changed = true;
                    }
                });
            }
            return group;
        }

        /// <summary>The term set with the id in any group (ServerObjectIsNull when there is none).</summary>
        public TermSet GetTermSet(Guid termSetId)
        {
            return new TermSet(Context, state => state.AllTermSets().FirstOrDefault(s => s.Id == termSetId));
        }

        /// <summary>The term with the id in any term set (ServerObjectIsNull when there is none).</summary>
        public Term GetTerm(Guid termId)
        {
            return new Term(Context, state => state.FindTerm(termId)?.Term);
        }

        /// <summary>Adds a group; the request fails when a group with the name or the id exists.</summary>
        public TermGroup CreateGroup(string name, Guid id)
        {
            TermGroup group = new TermGroup(Context, state => (Resolve(state) as TermStoreData)?.Groups.Find(g => g.Id == id));
            Context.Enqueue(state =>
            {
                TermStoreData store = Require<TermStoreData>(state);
                if (string.IsNullOrWhiteSpace(name))
                {
                    throw new ServerException("Value cannot be null.\r\nParameter name: name", "System.ArgumentNullException");
                }
                if (store.Groups.Any(g => g.Id == id || string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new ServerException("A group with the name '" + name + "' or the id " + id + " already exists.",
                        "Microsoft.SharePoint.Taxonomy.TermStoreOperationException");
                }
                store.Groups.Add(new TermGroupData { Id = id == Guid.Empty ? Guid.NewGuid() : id, Name = name });
                state.Changed = true;
            });
            return group;
        }

        /// <summary>Commits the changes of the request (the in-memory store keeps each change at its ExecuteQuery).</summary>
        public void CommitAll()
        {
            Context.Enqueue(state => Require<TermStoreData>(state));
        }
    }
}
