/*
 * A web hook event carrying the id and URL of a SharePoint site collection being activated; both
 * values are set once.
 */
namespace Briretro.BLL.WebHooks.Events.BusinessApp
{
    public class BusinessAppSharePointSiteCollectionActivatingEvent : WebHookEvent
    {
        public BusinessAppSharePointSiteCollectionActivatingEvent(int siteId, string url)
        {
            SiteId = siteId;
            Url = url;
        }

        public int SiteId { get; }
        public string Url { get; }
    }
}
