// Stand-in for SharePoint Online CSOM (taxonomy), kept in memory: terms and collections of terms.
using System;
using System.Collections.Generic;
using Stubs.SharePoint;

namespace Microsoft.SharePoint.Client.Taxonomy
{
    public class Term : ClientObject
    {
        internal Term(ClientRuntimeContext context, Func<SharePointState, object> resolve) : base(context, resolve)
        {
        }

        public Guid Id
        {
            get { return Get((TermData t) => t.Id); }
        }

        public string Name
        {
            get { return Get((TermData t) => t.Name); }
        }

        public bool IsDeprecated
        {
            get { return Get((TermData t) => t.IsDeprecated); }
        }

        public bool IsAvailableForTagging
        {
            get { return Get((TermData t) => t.IsAvailableForTagging); }
        }

        /// <summary>The names from the top-level term down to this one, separated by ";".</summary>
        public string PathOfTerm
        {
            get { return Get((SharePointState s, TermData t) => s.FindTerm(t.Id).Path); }
        }

        public IDictionary<string, string> CustomProperties
        {
            get { return Get((TermData t) => new Dictionary<string, string>(t.CustomProperties)); }
        }
    }

    public class TermCollection : ClientObjectCollection<Term>
    {
        internal TermCollection(ClientRuntimeContext context, Func<SharePointState, IEnumerable<object>> items)
            : base(context, items, data => new Term(context, ById(((TermData)data).Id)))
        {
        }

        /// <summary>The term in this collection with the name; the request fails when there is none.</summary>
        public Term GetByName(string name)
        {
            return Find((TermData t) => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase),
                "System.ArgumentOutOfRangeException", "Specified argument was out of the range of valid values.\r\nParameter name: name");
        }

        private static Func<SharePointState, object> ById(Guid id)
        {
            return state => state.FindTerm(id)?.Term;
        }
    }
}
