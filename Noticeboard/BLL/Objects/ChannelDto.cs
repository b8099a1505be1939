/*
 * Input for creating a channel: name, parent (0 for none), rights and item flags, sort order, and
 * content types linked by Id.
 */
using System.Collections.Generic;

namespace Noticeboard.BLL.Objects
{
    public class ChannelDto
    {
        public string Name { get; set; }
        public int ParentId { get; set; }
        public bool BreakRightsInheritance { get; set; }
        public bool CanContainItems { get; set; }
        public int SortOrder { get; set; }
        public List<ContentTypeDto> ContentTypes { get; set; } = new List<ContentTypeDto>();
    }
}
