/*
 * Four collections of link ids about a view, held as plain properties without logic of their own.
 */
using System.Collections.Generic;

namespace PersonalLink.BLL.Objects
{
    public class ViewInfo
    {
        public List<int> PersonalLinkIds { get; set; }
        public int[] DeniedLinkIds { get; set; }
        public List<int> NotAssignedCorpLinkIds { get; set; }
        public List<int> AllUsersLinks { get; set; }
    }
}
