/*
 * A Noticeboard view; CreateView ignores the given ChannelSetId and returns the new set's id.
 */
using System;

namespace Noticeboard.BLL.Objects
{
    public class ViewDto
    {
        public Guid Id { get; set; }
        public string DeviceIdentifier { get; set; }
        public string ExtendedProperties { get; set; }
        public int? ChannelSetId { get; set; }
    }
}
