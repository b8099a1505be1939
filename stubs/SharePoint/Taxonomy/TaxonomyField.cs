// Stand-in for SharePoint Online CSOM (taxonomy), kept in memory: a managed metadata field. Reached through
// ClientContext.CastTo; a field that is not a taxonomy field gives ServerObjectIsNull = true.
using System;
using Stubs.SharePoint;

namespace Microsoft.SharePoint.Client.Taxonomy
{
    public class TaxonomyField : Field
    {
        internal TaxonomyField(ClientRuntimeContext context, Func<SharePointState, object> resolve)
            : base(context, state => resolve(state) is FieldData field && field.IsTaxonomy ? field : null)
        {
        }

        public Guid TermSetId
        {
            get { return Get((FieldData f) => f.TermSetId ?? Guid.Empty); }
            set { Changes.Add(f => f.TermSetId = value); }
        }

        public Guid SspId
        {
            get { return Get((SharePointState s, FieldData f) => f.SspId ?? s.TermStore.Id); }
            set { Changes.Add(f => f.SspId = value); }
        }

        /// <summary>Whether the field takes several terms (its type is TaxonomyFieldTypeMulti).</summary>
        public bool AllowMultipleValues
        {
            get { return Get((FieldData f) => f.Type.EndsWith("Multi", StringComparison.Ordinal)); }
            set { Changes.Add(f => f.Type = value ? "TaxonomyFieldTypeMulti" : "TaxonomyFieldType"); }
        }

        /// <summary>Saves the changes (the lists' copies of a site column are the column itself here).</summary>
        public void UpdateAndPushChanges(bool pushChangesToLists)
        {
            Update();
        }
    }
}
