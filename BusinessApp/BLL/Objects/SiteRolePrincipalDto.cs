/*
 * A principal listed in a site role: its id, display name and e-mail.
 */
namespace BusinessApp.BLL.Objects
{
    public class SiteRolePrincipalDto
    {
        public int Id { get; set; }
        public string DisplayName { get; set; }
        public string Email { get; set; }
    }
}
