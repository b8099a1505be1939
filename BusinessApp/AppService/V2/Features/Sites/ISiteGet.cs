/*
 * Declares an asynchronous operation turning a SiteGet.Query into a SiteResult.
 */
using BusinessApp.AppService.V2.ResponseModels;
using System.Threading.Tasks;

namespace BusinessApp.AppService.V2.Features.Sites
{
    public interface ISiteGet
    {
        Task<SiteResult> GetAsync(SiteGet.Query query);
    }
}
