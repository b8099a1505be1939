/*
 * Empty query class nested in SiteGet that carries no data.
 */
namespace BusinessApp.AppService.V2.Features.Sites
{
    public class SiteGet
    {
        public class Query
        {
        }
    }
}
