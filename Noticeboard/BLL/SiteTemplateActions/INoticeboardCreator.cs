/*
 * Creates a Noticeboard for a web from a string of channel names under a parent, returning a Guid.
 */
using System;

namespace Noticeboard.BLL.SiteTemplateActions
{
    public interface INoticeboardCreator
    {
        Guid Create(string webId, string channelNames, int parentId);
    }
}
