// Stand-in for SharePoint Online CSOM, kept in memory: a property bag (Web.AllProperties: the state's "allProperties"
// of a web). Values set by the indexer stay on the client until the owner's Update saves them (as text).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Stubs.SharePoint;

namespace Microsoft.SharePoint.Client
{
    public class PropertyValues : ClientObject
    {
        private readonly Dictionary<string, object> _set = new Dictionary<string, object>();

        /// <param name="resolve">gives the owner's stored properties (a Dictionary of string to string)</param>
        internal PropertyValues(ClientRuntimeContext context, Func<SharePointState, object> resolve) : base(context, resolve)
        {
        }

        /// <summary>A property (null when there is none): the value set on the client, else the stored one.</summary>
        public object this[string fieldName]
        {
            get
            {
                object value;
                return FieldValues.TryGetValue(fieldName, out value) ? value : null;
            }
            set { _set[fieldName] = value; }
        }

        /// <summary>The stored properties with the values set on the client over them.</summary>
        public Dictionary<string, object> FieldValues
        {
            get
            {
                Dictionary<string, object> values = Get((Dictionary<string, string> stored) => stored.ToDictionary(p => p.Key, p => (object)p.Value));
                foreach (KeyValuePair<string, object> set in _set)
                {
                    values[set.Key] = set.Value;
                }
                return values;
            }
        }

        /// <summary>Writes the values set so far into the stored properties (the owner's Update calls it at ExecuteQuery).</summary>
        internal void Save(SharePointState state, List<KeyValuePair<string, object>> values)
        {
            Dictionary<string, string> stored = Require<Dictionary<string, string>>(state);
            foreach (KeyValuePair<string, object> value in values)
            {
                stored[value.Key] = Convert.ToString(value.Value, CultureInfo.InvariantCulture);
            }
        }

        internal List<KeyValuePair<string, object>> Changes()
        {
            return _set.ToList();
        }
    }
}
