// Stand-in for SharePoint Online (CSOM), kept in memory: the unique id of an item whose state gives none, and the
// managed properties that search makes of an item beside its columns' values (the auto-made ones and the tenant's own).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Stubs.SharePoint
{
    public partial class SharePointState
    {
        /// <summary>
        /// The tenant's own managed properties (search schema): a managed property's name and the internal name of the
        /// column whose values it holds, e.g. { "W365ValidTo": "W365_ManualValidTo" }.
        /// </summary>
        public Dictionary<string, string> ManagedProperties { get; set; } = new Dictionary<string, string>();

        /// <summary>An item's UniqueId when its values have none: the same for the same url.</summary>
        internal static Guid UniqueIdOf(ItemEntry entry)
        {
            using (MD5 md5 = MD5.Create())
            {
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(entry.Url.ToLowerInvariant())));
            }
        }

        /// <summary>
        /// Adds to an item's search properties (its columns by internal name) those SharePoint makes of them: each column
        /// by its name less "_" (W365_ManualMustRead answers to W365ManualMustReadOWSUSER), ModifiedOWSDATE as UTC text,
        /// UniqueId, and the tenant's own managed properties.
        /// </summary>
        internal void AddManagedProperties(ItemEntry entry, IDictionary<string, object> properties)
        {
            foreach (string name in properties.Keys.Where(k => k.Contains("_")).ToList())
            {
                properties[name.Replace("_", "")] = properties[name];
            }
            foreach (KeyValuePair<string, string> managed in ManagedProperties.Where(m => properties.ContainsKey(m.Value)))
            {
                properties[managed.Key] = properties[managed.Value];
            }
            object uniqueId;
            properties["UniqueId"] = "{" + (properties.TryGetValue("UniqueId", out uniqueId) && uniqueId != null ? uniqueId.ToString().Trim('{', '}') : UniqueIdOf(entry).ToString()) + "}";
            object modified;
            DateTime? lastModified = properties.TryGetValue("Modified", out modified) && modified is DateTime date ? date : entry.Item.File?.TimeLastModified;
            if (lastModified != null)
            {
                properties["ModifiedOWSDATE"] = lastModified.Value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            }
        }
    }
}
