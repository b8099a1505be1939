// Stand-in for SharePoint Online CSOM, kept in memory: a web's fields (site columns).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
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

        /// <summary>The changes set on the client; Update saves them.</summary>
        internal List<Action<FieldData>> Changes { get; } = new List<Action<FieldData>>();

        public string Title
        {
            get { return Get((FieldData f) => f.Title); }
            set { Changes.Add(f => f.Title = value); }
        }

        public void Update()
        {
            Action<FieldData>[] changes = Changes.ToArray();
            Changes.Clear();
            Context.Enqueue(state =>
            {
                FieldData field = Require<FieldData>(state);
                foreach (Action<FieldData> change in changes)
                {
                    change(field);
                }
                state.Changed = true;
            });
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

        /// <summary>The field with the id; a Load of it fails the request when there is none.</summary>
        public Field GetById(Guid id)
        {
            return FailLoadWhenMissing(new Field(Context, state => (Resolve(state) as List<FieldData>)?.Find(f => f.Id == id)),
                "System.ArgumentException", "Invalid field name. {" + id + "}");
        }

        /// <summary>
        /// Adds a field from its schema XML (ID, Name, StaticName, DisplayName, Type). As SharePoint does, the internal
        /// name is the Name only with AddFieldInternalNameHint, else it is made from the DisplayName. The request fails
        /// when the id or the internal name is taken. addToDefaultView adds a list's new column to its default view.
        /// </summary>
        public Field AddFieldAsXml(string schemaXml, bool addToDefaultView, AddFieldOptions options)
        {
            XElement schema = XElement.Parse(schemaXml);
            Guid id = Guid.TryParse((string)schema.Attribute("ID"), out Guid given) ? given : Guid.NewGuid();
            string title = (string)schema.Attribute("DisplayName") ?? (string)schema.Attribute("Name");
            string internalName = (options & AddFieldOptions.AddFieldInternalNameHint) != 0
                ? (string)schema.Attribute("Name") ?? (string)schema.Attribute("StaticName") ?? title
                : XmlConvert.EncodeLocalName(title ?? "");
            internalName = internalName.Length > 32 ? internalName.Substring(0, 32) : internalName;
            Context.Enqueue(state =>
            {
                List<FieldData> fields = Resolve(state) as List<FieldData>;
                if (fields == null)
                {
                    throw new ServerException("The object does not exist.", "Microsoft.SharePoint.Client.ResourceNotFoundException");
                }
                if (fields.Any(f => f.Id == id || string.Equals(f.InternalName, internalName, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new ServerException("A duplicate field name \"" + internalName + "\" was found.", "Microsoft.SharePoint.SPException");
                }
                fields.Add(new FieldData { Id = id, InternalName = internalName, Title = title, Type = (string)schema.Attribute("Type") });
                ViewData view = state.Sites.SelectMany(s => SharePointState.AllWebs(s.RootWeb)).SelectMany(w => w.Lists)
                    .FirstOrDefault(l => l.Fields == fields)?.Views.FirstOrDefault(v => v.DefaultView);
                if (addToDefaultView && view != null)
                {
                    view.ViewFields.Add(internalName);
                }
                state.Changed = true;
            });
            return new Field(Context, state => (Resolve(state) as List<FieldData>)?.Find(f => f.Id == id));
        }

        private static Func<SharePointState, object> ByIdIn(Func<SharePointState, IEnumerable<object>> items, Guid id)
        {
            return state => (items(state) as List<FieldData>)?.Find(f => f.Id == id);
        }
    }

    [Flags]
    public enum AddFieldOptions
    {
        DefaultValue = 0,
        AddToDefaultContentType = 1,
        AddToNoContentType = 2,
        AddToAllContentTypes = 4,
        AddFieldInternalNameHint = 8,
        AddFieldToDefaultView = 16,
        AddFieldCheckDisplayName = 32
    }
}
