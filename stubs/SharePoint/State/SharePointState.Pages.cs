// Stand-in for SharePoint Online (CSOM), kept in memory: the unique id of an item whose state gives none.
using System;
using System.Security.Cryptography;
using System.Text;

namespace Stubs.SharePoint
{
    public partial class SharePointState
    {
        /// <summary>An item's UniqueId when its values have none: the same for the same url.</summary>
        internal static Guid UniqueIdOf(ItemEntry entry)
        {
            using (MD5 md5 = MD5.Create())
            {
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(entry.Url.ToLowerInvariant())));
            }
        }
    }
}
