// Stand-in for SharePoint Online CSOM (taxonomy), kept in memory: term groups and their term sets.
using System;
using System.Collections.Generic;
using System.Linq;
using Stubs.SharePoint;

namespace Microsoft.SharePoint.Client.Taxonomy
{
    public class TermGroup : ClientObject
    {
        private TermSetCollection _termSets;

        internal TermGroup(ClientRuntimeContext context, Func<SharePointState, object> resolve) : base(context, resolve)
        {
        }

        public Guid Id
        {
            get { return Get((TermGroupData g) => g.Id); }
        }

        public string Name
        {
            get { return Get((TermGroupData g) => g.Name); }
        }

        public TermSetCollection TermSets
        {
            get { return _termSets ?? (_termSets = new TermSetCollection(Context, state => (Resolve(state) as TermGroupData)?.TermSets)); }
        }

        /// <summary>Adds a term set to the group; the request fails when the group has one with the name or the store one with the id.</summary>
        public TermSet CreateTermSet(string name, Guid newTermSetId, int lcid)
        {
            Guid id = newTermSetId == Guid.Empty ? Guid.NewGuid() : newTermSetId;
            Context.Enqueue(state =>
            {
                TermGroupData group = Require<TermGroupData>(state);
                if (state.AllTermSets().Any(t => t.Id == id) || group.TermSets.Any(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new ServerException("A term set with the name '" + name + "' or the id " + id + " already exists.",
                        "Microsoft.SharePoint.Taxonomy.TermStoreOperationException");
                }
                // The lcid argument is ignored here, so the new term set's name is kept with no
                // language, whereas SharePoint stores the name as the label for that language of
                // the term store.
                group.TermSets.Add(new TermSetData { Id = id, Name = name });
                state.Changed = true;
            });
            return new TermSet(Context, state => state.AllTermSets().FirstOrDefault(t => t.Id == id));
        }
    }

    public class TermGroupCollection : ClientObjectCollection<TermGroup>
    {
        internal TermGroupCollection(ClientRuntimeContext context, Func<SharePointState, IEnumerable<object>> items)
            : base(context, items, data => new TermGroup(context, ById(((TermGroupData)data).Id)))
        {
        }

        private static Func<SharePointState, object> ById(Guid id)
        {
            return state => state.TermStore.Groups.Find(g => g.Id == id);
        }
    }

    public class TermSetCollection : ClientObjectCollection<TermSet>
    {
        internal TermSetCollection(ClientRuntimeContext context, Func<SharePointState, IEnumerable<object>> items)
            : base(context, items, data => new TermSet(context, ById(((TermSetData)data).Id)))
        {
        }

        /// <summary>The term set with the name; the request fails when there is none.</summary>
        public TermSet GetByName(string name)
        {
            return Find((TermSetData s) => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase),
                "System.ArgumentOutOfRangeException", "Specified argument was out of the range of valid values.\r\nParameter name: name");
        }

        /// <summary>The term set with the id; the request fails when there is none.</summary>
        public TermSet GetById(Guid id)
        {
            return Find((TermSetData s) => s.Id == id, "System.ArgumentOutOfRangeException", "Specified argument was out of the range of valid values.\r\nParameter name: id");
        }

        private static Func<SharePointState, object> ById(Guid id)
        {
            return state => state.AllTermSets().FirstOrDefault(s => s.Id == id);
        }
    }
}
