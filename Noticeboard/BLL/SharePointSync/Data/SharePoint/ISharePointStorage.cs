/*
 * Removes copies from SharePoint, either one by destination id or all of them.
 */
namespace Noticeboard.BLL.SharePointSync.Data.SharePoint
{
    public interface ISharePointStorage
    {
        void Remove(int destinationId);
        void RemoveAll();
    }
}
