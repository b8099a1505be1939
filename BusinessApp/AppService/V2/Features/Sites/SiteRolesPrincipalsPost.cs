/*
 * Empty command class nested in SiteRolesPrincipalsPost that carries no data.
 */
namespace BusinessApp.AppService.V2.Features.Sites
{
    public class SiteRolesPrincipalsPost
    {
        public class Command
        {
        }
    }
}
