/*
 * Carries the search center URL and result redirect URL for search site installation steps.
 */
namespace Noticeboard.BLL.SearchSite
{
    public class SearchSiteOptions
    {
        public string searchCenterUrl { get; set; }
        public string searchResultRedirectUrl { get; set; }
    }
}
