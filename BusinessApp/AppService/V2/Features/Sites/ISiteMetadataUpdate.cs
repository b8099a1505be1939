/*
 * Declares an asynchronous operation taking a site id and a SiteMetadataUpdate.Command.
 */
using System.Threading.Tasks;

namespace BusinessApp.AppService.V2.Features.Sites
{
    public interface ISiteMetadataUpdate
    {
        Task UpdateAsync(int siteId, SiteMetadataUpdate.Command command);
    }
}
