/*
 * Carries the app, blob and tenant URLs, whether the instance is SaaS, and a nested server
 * context.
 */
namespace Briretro.BLL.Objects
{
    public class MeldeviaContextDTO
    {
        public string AppUrl { get; set; }
        public string BlobUrl { get; set; }
        public string TenantUrl { get; set; }
        public bool isMeldeviaSaaS { get; set; }
        public ServerContextDTO ServerContext { get; set; }

        /// <summary>
        /// All roles Meldevia knows, the roles of the current user, and that user's language.
        /// </summary>
        public class ServerContextDTO
        {
            public string[] AllMeldeviaRoles { get; set; }
            public string[] RolesForCurrentUser { get; set; }
            public string CurrentUserLanguage { get; set; }
        }
    }
}
