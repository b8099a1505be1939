// Stand-in for SharePoint Online CSOM (taxonomy), kept in memory: a managed metadata field. Reached through
// ClientContext.CastTo; a field that is not a taxonomy field gives ServerObjectIsNull = true. Values set on it are
// saved by Update.
using System;
using Stubs.SharePoint;

namespace Microsoft.SharePoint.Client.Taxonomy
{
    public class TaxonomyField : Field
    {
        private Guid? _termSetId;
        private Guid? _sspId;
        private bool? _allowMultipleValues;

        internal TaxonomyField(ClientRuntimeContext context, Func<SharePointState, object> resolve)
            : base(context, state => resolve(state) is FieldData field && field.IsTaxonomy ? field : null)
        {
        }

        public Guid TermSetId
        {
            get { return Get((FieldData f) => f.TermSetId ?? Guid.Empty); }
            set { _termSetId = value; }
        }

        public Guid SspId
        {
            get { return Get((SharePointState s, FieldData f) => f.SspId ?? s.TermStore.Id); }
            set { _sspId = value; }
        }

        /// <summary>Whether the field takes several terms (its type TaxonomyFieldTypeMulti).</summary>
        public bool AllowMultipleValues
        {
            get { return Get((FieldData f) => f.Type.EndsWith("Multi", StringComparison.OrdinalIgnoreCase)); }
            set { _allowMultipleValues = value; }
        }

        /// <summary>The page that shows a term; not kept by the stand-in.</summary>
        public string TargetTemplate { get; set; }

        /// <summary>The term below which terms may be picked (empty: the whole term set); not kept by the stand-in.</summary>
        public Guid AnchorId { get; set; }

        /// <summary>Saves the term set, term store and multiple-values settings set on the object.</summary>
        public new void Update()
        {
            Guid? termSetId = _termSetId, sspId = _sspId;
            bool? allowMultipleValues = _allowMultipleValues;
            Context.Enqueue(state =>
            {
                FieldData field = Require<FieldData>(state);
                field.TermSetId = termSetId ?? field.TermSetId;
                field.SspId = sspId ?? field.SspId;
                if (allowMultipleValues.HasValue)
                {
                    field.Type = allowMultipleValues.Value ? "TaxonomyFieldTypeMulti" : "TaxonomyFieldType";
                }
                state.Changed = true;
            });
        }

        /// <summary>Saves the changes (the lists' copies of a site column are the column itself here).</summary>
        public void UpdateAndPushChanges(bool pushChangesToLists)
        {
            Update();
        }
    }
}
