// Stand-in for SharePoint Online CSOM, kept in memory: a web's fields (site columns).
using System;
using System.Collections.Generic;
using Stubs.SharePoint;

namespace Microsoft.SharePoint.Client
{
    public class Field : ClientObject
    {
        internal Field(ClientRuntimeContext context, Func<SharePointState, object> resolve) : base(context, resolve)
        {
        }

        public Guid Id
        {
            get { return Get((FieldData f) => f.Id); }
        }

        public string InternalName
        {
            get { return Get((FieldData f) => f.InternalName); }
        }

        public string Title
        {
            get { return Get((FieldData f) => f.Title); }
        }

        public string TypeAsString
        {
            get { return Get((FieldData f) => f.Type); }
        }
    }

    public class FieldCollection : ClientObjectCollection<Field>
    {
        internal FieldCollection(ClientRuntimeContext context, Func<SharePointState, IEnumerable<object>> items)
            : base(context, items, data => new Field(context, ByIdIn(items, ((FieldData)data).Id)))
        {
        }

        /// <summary>The field whose internal name, else title, is the given name; the request fails when none is.</summary>
        public Field GetByInternalNameOrTitle(string strName)
        {
            Field field = new Field(Context, state =>
            {
                List<FieldData> fields = Resolve(state) as List<FieldData>;
                return fields?.Find(f => string.Equals(f.InternalName, strName, StringComparison.OrdinalIgnoreCase))
                    ?? fields?.Find(f => string.Equals(f.Title, strName, StringComparison.OrdinalIgnoreCase));
            });
            return FailWhenMissing(field, "System.ArgumentException",
                "Column '" + strName + "' does not exist. It may have been deleted by another user.");
        }

        private static Func<SharePointState, object> ByIdIn(Func<SharePointState, IEnumerable<object>> items, Guid id)
        {
            return state => (items(state) as List<FieldData>)?.Find(f => f.Id == id);
        }
    }
}
