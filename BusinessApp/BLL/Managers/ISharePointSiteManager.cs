/*
 * Contract for checking whether a SharePoint site exists at a URL.
 */
namespace BusinessApp.BLL.Managers
{
    public interface ISharePointSiteManager
    {
        bool DoesSharePointSiteExist(string url);
    }
}
