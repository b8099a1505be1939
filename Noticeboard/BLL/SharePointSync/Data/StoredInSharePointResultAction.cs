/*
 * Outcome kinds of a SharePoint write: Success, Error or Deleted.
 */
namespace Noticeboard.BLL.SharePointSync.Data
{
    public enum StoredInSharePointResultAction
    {
        Success,
        Error,
        Deleted
    }
}
