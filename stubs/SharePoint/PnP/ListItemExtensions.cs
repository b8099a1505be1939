// Stand-in for PnP (PnP.Framework's list item extension methods, in namespace Microsoft.SharePoint.Client), over the
// CSOM stand-in.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint.Client
{
    public static class ListItemExtensions
    {
        /// <summary>
        /// Sets the terms (id and label) of the item's taxonomy field with the id, as the field's value text
        /// "-1;#label|id;#-1;#label|id", and saves the item. The product passes systemUpdate false: a plain Update.
        /// </summary>
        public static void SetTaxonomyFieldValues(this ListItem item, Guid fieldId, IEnumerable<KeyValuePair<Guid, string>> termValues, bool systemUpdate)
        {
            var field = item.ParentList.Fields.GetById(fieldId);
            item.Context.Load(field, f => f.InternalName);
            item.Context.ExecuteQueryRetry();
            item[field.InternalName] = string.Join(";#", termValues.Select(t => "-1;#" + t.Value + "|" + t.Key));
            item.Update();
            item.Context.ExecuteQueryRetry();
        }
    }
}
