// Stand-in for SharePoint Online CSOM (taxonomy), kept in memory: a term set, its terms and new terms.
using System;
using System.Collections.Generic;
using System.Linq;
using Stubs.SharePoint;

namespace Microsoft.SharePoint.Client.Taxonomy
{
    public class TermSet : ClientObject
    {
        private TermCollection _terms;

        internal TermSet(ClientRuntimeContext context, Func<SharePointState, object> resolve) : base(context, resolve)
        {
        }

        public Guid Id
        {
            get { return Get((TermSetData s) => s.Id); }
        }

        public string Name
        {
            get { return Get((TermSetData s) => s.Name); }
        }

        /// <summary>The top-level terms.</summary>
        public TermCollection Terms
        {
            get { return _terms ?? (_terms = new TermCollection(Context, state => (Resolve(state) as TermSetData)?.Terms)); }
        }

        /// <summary>Every term of the set, at any level.</summary>
        public TermCollection GetAllTerms()
        {
            return new TermCollection(Context, state =>
            {
                TermSetData set = Resolve(state) as TermSetData;
                return set == null ? null : SharePointState.AllTerms(set).Select(e => e.Term).ToList();
            });
        }

        /// <summary>
        /// Adds a top-level term; the request fails when the set is missing or a top-level term has the name.
        /// "&amp;" in a name is stored as the full-width "＆", as SharePoint does.
        /// </summary>
        public Term CreateTerm(string name, int lcid, Guid newTermId)
        {
            Term term = new Term(Context, state => state.FindTerm(newTermId)?.Term);
            Context.Enqueue(state =>
            {
                TermSetData set = Require<TermSetData>(state);
                string label = (name ?? "").Trim().Replace('&', '＆');
                if (label.Length == 0)
                {
                    throw new ServerException("Value cannot be null.\r\nParameter name: name", "System.ArgumentNullException");
                }
                if (set.Terms.Any(t => string.Equals(t.Name, label, StringComparison.OrdinalIgnoreCase)) || state.FindTerm(newTermId) != null)
                {
                    throw new ServerException("There is already a term with the same default label and parent term.",
                        "Microsoft.SharePoint.Taxonomy.TermStoreOperationException");
                }
                set.Terms.Add(new TermData { Id = newTermId, Name = label });
                state.Changed = true;
            });
            return term;
        }
    }
}
