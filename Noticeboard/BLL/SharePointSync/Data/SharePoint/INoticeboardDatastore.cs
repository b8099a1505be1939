using Microsoft.SharePoint.Client;

namespace Noticeboard.BLL.SharePointSync.Data.SharePoint
{
    /// <summary>
    /// The Noticeboard's storage in the Meldevia data store: its context and the News list.
    /// </summary>
    public interface INoticeboardDatastore
    {
        ClientContext Context { get; }
        /// <summary>
        /// Reading this can create the storage web and the news list.
        /// </summary>
        List List { get; }
    }
}
