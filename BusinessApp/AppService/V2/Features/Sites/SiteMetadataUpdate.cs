/*
 * Empty command class nested in SiteMetadataUpdate that carries no data.
 */
namespace BusinessApp.AppService.V2.Features.Sites
{
    public class SiteMetadataUpdate
    {
        public class Command
        {
        }
    }
}
